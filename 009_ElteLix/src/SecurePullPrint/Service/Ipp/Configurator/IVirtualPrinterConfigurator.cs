using ElteLix.IppCore;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Service.Ipp.Configurator
{
    /// <summary>
    /// Fits one option category of a virtual printer to a device's capabilities and intended defaults.
    /// </summary>
    interface IVirtualPrinterConfigurator
    {
        void ApplyCapabilities(IppMessage deviceCapabilities);

        void ApplyDefaults(IReadOnlyDictionary<string, string> intendedDefaults);
    }
}
