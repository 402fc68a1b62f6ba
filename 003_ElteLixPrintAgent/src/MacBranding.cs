using ElteLix.PrintAgent.Contracts;

namespace ElteLix.PrintAgent
{
    // MAC branding per pkg
    // Only Base URL is used in Mac for both staging and production
    public static class MacBranding
    {
        /// <summary>
        /// The install path, facility id and server URL are all built from these values, so
        /// changing them moves where settings and keys are found.
        /// </summary>
        public static readonly string PoweredByText = "";
        public static readonly string CopyrightText = "Copyright © 2003-2021 IXVEVO Inc.";
        public static readonly string CompanyFolderName = "Evritro";
        public static readonly string CompanyId = "com.evritro";
        /// <summary>
        /// The password file path in MachinePasswordManager spells this folder out as a literal, so
        /// both must be kept in step.
        /// </summary>
        public static readonly string BaseInstallPath = "/Library/Application Support/" + CompanyFolderName;
        public static readonly string DefaultServerUrl = "https://printscout.insights.example";
        public static readonly string SecurePrinterName = "IXVEVO JetAdvantage Secure Printer";
    }
}
