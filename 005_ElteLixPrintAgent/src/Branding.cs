using ElteLix.PrintAgent.Communication;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// this class provides branding resources 
    /// </summary>
    public static class Branding
    {
        /// <summary>
        /// the value of this constant will be specified in the hosting application
        /// if null, the Evritro logo will be used
        /// </summary>
        public const string PoweredByLabel = "";

        /// <summary>
        /// the value of this constant will be specified in the hosting application
        /// </summary>
        public const string PrintAgentServiceName = "ElteLix Print Scout Service";

        /// <summary>
        /// the value of this constant will be specified in the hosting application
        /// </summary>
        public const string CompanyName = "Evritro";

        /// <summary>
        /// the value of this constant will be specified in the hosting application
        /// </summary>
        public const string SecureReleaseFeature = "Secure Release";

        /// <summary>
        /// the value of this constant will be specified in the hosting application
        /// </summary>
        public const string SecureReleaseFeatureShort = "Secure Release";

        /// <summary>
        /// name of the secure printing service
        /// </summary>

        public const string SpoolerServiceName  = "Secure Spooler Service";

        /// <summary>
        /// display name of the secure printing service
        /// </summary>
        public const string SpoolerServiceDisplayName = "ElteLix Print Scout Spooler Service";

        /// <summary>
        /// Name of the print processor required by the service
        /// </summary>
        public const string SecurePrinterName = "Evritro Secure Printer";

        /// <summary>
        /// Name of the print driver required by the service
        /// </summary>
        public const string SecurePrinterDriverName = "Hp-pcl6-8.2";

        /// <summary>
        /// Name of the print processor required by the services
        /// </summary>
        public const string SecurePrinterPrintProcessorName = "hpcpp180";

        /// <summary>
        /// These are const, so their values are compiled into every referencing assembly; changing
        /// one needs those assemblies rebuilt.
        /// </summary>
        public const string SecureReleaseApp = "Evritro Secure Release";

        public const string EvritroPdfDriverName = "Evritro IPP Secure Print Driver";

        /// <summary>
        /// Unlike SecurePrinterName, this macOS printer name contains no spaces.
        /// </summary>
        public const string MacSecurePrinterName = "EvritroSecurePrinter";

        /// <summary>
        /// The port name also contains no spaces, unlike the display-style names above.
        /// </summary>
        public const string SecurePrintIppPortName = "EvritroIPPSecurePrintPort";

        /// <summary>
        /// the value of this constant will be specified in the hosting application
        /// </summary>
        public const string DesktopAppName = "Evritro Print";
    }
}
