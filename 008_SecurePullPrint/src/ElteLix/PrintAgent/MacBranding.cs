/*
 * Holds fixed branding values as static fields. The install base path is built from the folder
 * name, and KeyValueStorage takes it as its default base path.
 */
namespace ElteLix.PrintAgent
{
    public static class MacBranding
    {
         public static readonly string PoweredByText = "";
         public static readonly string CopyrightText = "Copyright © 2003-2026 ElteLix International.";
         public static readonly string CompanyFolderName = "Evritro";
         public static readonly string CompanyId = "com.evritro";
				 /// <summary>
				 /// Static field initializers run in textual order, so this line must stay after
				 /// CompanyFolderName.
				 /// </summary>
				 public static readonly string BaseInstallPath = $"/Library/Application Support/{MacBranding.CompanyFolderName}";
				 public static readonly string DefaultServerUrl = "https://printscout.beacon.example";
				 public static readonly string SecurePrinterName = "Evritro Secure Printer";
   }
}
