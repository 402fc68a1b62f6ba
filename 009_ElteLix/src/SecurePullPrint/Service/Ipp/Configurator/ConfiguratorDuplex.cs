/*
 * Configures the virtual printer's sides (duplex) supported list and default through the generic
 * keyword configurator, keyed by the 'sides-supported' attribute.
 */
using ElteLix.IppCore;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Service.Ipp.Configurator
{
    class ConfiguratorDuplex : VirtualPrinterConfigurator<SidesKeyword>
    {
        public ConfiguratorDuplex(IppPrinterObject printerObj)
            : base(printerObj, "sides-supported")
        {
        }

        internal override object GetDefault(IReadOnlyDictionary<string, string> intendedDefaults)
        {
            // Reads 'sides-default' and converts it to a SidesKeyword with the shared helper;
            // DefaultDefaults supplies 'two-sided-long-edge' for this key.
            return GetIntendedDefaultAsKeyword<SidesKeyword>(intendedDefaults, "sides-default");
        }

        internal override SidesKeyword[] PrinterCapabilities
        {
            get => VirtualPrinter.SidesSupported;
            set => VirtualPrinter.SidesSupported = value;
        }

        internal override SidesKeyword PrinterDefault
        {
            get => VirtualPrinter.SidesDefault;
            set => VirtualPrinter.SidesDefault = value;
        }
    }
}
