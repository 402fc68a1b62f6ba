using ElteLix.IppCore;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Service.Ipp.Configurator
{
    /// <summary>
    /// Maps media-type support and the "media-type-default" key onto the printer as plain strings.
    /// </summary>
    class ConfiguratorMediaType : VirtualPrinterConfigurator<string>
    {
        public ConfiguratorMediaType(IppPrinterObject printerObj)
            : base(printerObj, "media-type-supported")
        {
        }

        internal override object GetDefault(IReadOnlyDictionary<string, string> intendedDefaults)
        {
            return GetIntendedDefaultAsString(intendedDefaults, "media-type-default");
        }

        internal override string[] PrinterCapabilities
        {
            get => VirtualPrinter.MediaTypeSupported;
            set => VirtualPrinter.MediaTypeSupported = value;
        }

        internal override string PrinterDefault
        {
            get => VirtualPrinter.MediaTypeDefault;
            set => VirtualPrinter.MediaTypeDefault = value;
        }
    }
}
