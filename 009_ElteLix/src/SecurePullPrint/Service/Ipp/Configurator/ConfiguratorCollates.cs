/*
 * Wires the virtual printer's multiple-document-handling supported list and default into the
 * generic keyword configurator under the 'multiple-document-handling-supported' attribute name,
 * while offering no intended default of its own.
 */
using ElteLix.IppCore;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Service.Ipp.Configurator
{
    class ConfiguratorCollates : VirtualPrinterConfigurator<MultipleDocumentHandlingKeyword>
    {
        public ConfiguratorCollates(IppPrinterObject virtualPrinter)
            : base(virtualPrinter, "multiple-document-handling-supported")
        {
        }

        internal override object GetDefault(IReadOnlyDictionary<string, string> intendedDefaults)
        {
            // Returns null whatever the dictionary holds, so no intended-default key is ever read
            // for this setting.
            return null; // not configurable
        }

        internal override MultipleDocumentHandlingKeyword[] PrinterCapabilities
        {
            get => VirtualPrinter.MultipleDocumentHandlingSupported;
            set => VirtualPrinter.MultipleDocumentHandlingSupported = value;
        }

        internal override MultipleDocumentHandlingKeyword PrinterDefault
        {
            get => VirtualPrinter.MultipleDocumentHandlingDefault;
            set => VirtualPrinter.MultipleDocumentHandlingDefault = value;
        }
    }
}
