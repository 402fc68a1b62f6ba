using ElteLix.IppCore;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Service.Ipp.Configurator
{
    /// <summary>
    /// Maps output-bin support and the "output-bin-default" key onto the printer as plain strings.
    /// </summary>
    class ConfiguratorOutputTrays : VirtualPrinterConfigurator<string>
    {
        public ConfiguratorOutputTrays(IppPrinterObject printerObj)
            : base(printerObj, "output-bin-supported")
        {
        }

        internal override object GetDefault(IReadOnlyDictionary<string, string> intendedDefaults)
        {
            return GetIntendedDefaultAsString(intendedDefaults, "output-bin-default");
        }

        internal override string[] PrinterCapabilities
        {
            get => VirtualPrinter.OutputBinSupported;
            set => VirtualPrinter.OutputBinSupported = value;
        }

        internal override string PrinterDefault
        {
            get => VirtualPrinter.OutputBinDefault;
            set => VirtualPrinter.OutputBinDefault = value;
        }
    }
}
