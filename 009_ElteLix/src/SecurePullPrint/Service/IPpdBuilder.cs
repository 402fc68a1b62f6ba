/*
 * Contract that builds a PPD file for a direct printer, optionally starting from a template PPD
 * file.
 */
using Newtonsoft.Json.Linq;
using Evritro.Mps.PpdParser;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
    public interface IPpdBuilder
    {
        PpdFile GetPpdFor(Evritro.Mps.SecurePullPrint.Interfaces.DirectPrinter directPrinter, PpdFile template = null);
    }
}
