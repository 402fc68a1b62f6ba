/*
 * Configures the virtual printer's print-color-mode list and default through the generic keyword
 * configurator, checks the device's 'color-supported' flag before the generic capability step, and
 * reads the intended default from 'print-color-mode-default'.
 */
using ElteLix.IppCore;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Service.Ipp.Configurator
{
    class ConfiguratorColor : VirtualPrinterConfigurator<PrintColorModeKeyword>
    {
        public ConfiguratorColor(IppPrinterObject printerObj)
            : base(printerObj, "print-color-mode-supported")
        {
        }

        public override void ApplyCapabilities(IppMessage deviceCapabilities)
        {
            var colorSupported = deviceCapabilities.GetPrinterAttribute<bool?>("color-supported");
            // Only an explicit false clears ColorSupported; a missing attribute (null) or true
            // leaves the virtual printer's current flag as it was.
            if (colorSupported == false)
            {
                VirtualPrinter.ColorSupported = false;
            }

            // The generic supported-list step runs in every case, whether or not the flag changed.
            base.ApplyCapabilities(deviceCapabilities);
        }

        internal override object GetDefault(IReadOnlyDictionary<string, string> intendedDefaults)
        {
            return GetIntendedDefaultAsKeyword<PrintColorModeKeyword>(intendedDefaults, "print-color-mode-default");
        }

        internal override PrintColorModeKeyword[] PrinterCapabilities
        {
            get => VirtualPrinter.PrintColorModeSupported;
            set => VirtualPrinter.PrintColorModeSupported = value;
        }

        internal override PrintColorModeKeyword PrinterDefault
        {
            get => VirtualPrinter.PrintColorModeDefault;
            set => VirtualPrinter.PrintColorModeDefault = value;
        }
    }
}
