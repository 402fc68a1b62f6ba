using ElteLix.IppCore;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Service.Ipp.Configurator
{
    /// <summary>
    /// Maps media-source support and the "media-source-default" key; the supported list already
    /// includes "auto" and "by-pass-tray".
    /// </summary>
    class ConfiguratorInputSlots : VirtualPrinterConfigurator<string>
    {
        public ConfiguratorInputSlots(IppPrinterObject printerObj)
            : base(printerObj, "media-source-supported")
        {
        }

        internal override object GetDefault(IReadOnlyDictionary<string, string> intendedDefaults)
        {
            return GetIntendedDefaultAsString(intendedDefaults, "media-source-default");
        }

        internal override string[] PrinterCapabilities
        {
            get => VirtualPrinter.MediaSourceSupported;
            set => VirtualPrinter.MediaSourceSupported = value;
        }

        internal override string PrinterDefault
        {
            get => VirtualPrinter.MediaSourceDefault;
            set => VirtualPrinter.MediaSourceDefault = value;
        }
    }
}
