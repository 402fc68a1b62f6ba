/*
 * Copies the device's 'copies-supported' range onto the virtual printer; no intended default is
 * applied for copies.
 */
using ElteLix.IppCore;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Service.Ipp.Configurator
{
    class ConfiguratorCopies : VirtualPrinterConfiguratorBase
    {
        public ConfiguratorCopies(IppPrinterObject virtualPrinter)
            : base(virtualPrinter)
        {
        }

        public override void ApplyCapabilities(IppMessage deviceCapabilities)
        {
            var copiesSupported = deviceCapabilities.GetPrinterAttribute<RangeOfIntegers>("copies-supported");
            // A missing range, or one whose upper bound is zero or below, leaves the virtual
            // printer's existing range in place.
            if (copiesSupported != null && copiesSupported.UpperBound > 0)
            {
                VirtualPrinter.CopiesSupported = copiesSupported;
            }
        }

        public override void ApplyDefaults(IReadOnlyDictionary<string, string> intendedDefaults)
        {
            // not configurable
        }
    }
}
