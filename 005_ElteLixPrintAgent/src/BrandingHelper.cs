using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace ElteLix.PrintAgent
{
    using PrintAgent.Contracts;

    /// <summary>
    /// Provides access to product branding for Print Scout and for Print Agent.
    /// </summary>
    public static class BrandingHelper
    {
        /// <summary>
        /// Single() throws if the attribute is missing or declared more than once. Inherit is
        /// false, so only attributes declared directly on that assembly count.
        /// </summary>
        private static T GetAttribute<T>(Assembly assembly) where T : Attribute
        {
            return assembly.GetCustomAttributes(typeof(T), false)
                .Cast<T>()
                .Single();
        }

        // This version works for custom assembly attributes that are derived from our AssemblyAttribute class
        private static string GetAttributeValue<T>() where T : AssemblyAttribute
        {
            // Reads the assembly containing this class, not the entry assembly, so branding values
            // come from here even when another executable hosts it.
            return GetAttribute<T>(ThisVersionAssembly).Value;
        }

        public static string GetBrandedName(string name)
        {
            // For example, "Tracker" becomes "PrintScout Tracker", or "PrintAgent Tracker" in
            // Jalvitor mode.
            return string.Format(CultureInfo.CurrentCulture, "{0} {1}", ProductShortName, name);
        }

        #region Member Properties

        /// <summary>Gets the Comments version resource property for the Print Agent host process.</summary>
        public static string Comments => HostVersionInfo.Comments;

        /// <summary>Gets the Title assembly attribute for the Print Agent host process.</summary>
        public static string Title => GetAttribute<AssemblyTitleAttribute>(HostVersionAssembly).Title;

        /// <summary>Gets the company folder name.</summary>
        /// <remarks>Set by our custom CompanyFolderName assembly attribute.</remarks>
        public static string CompanyFolderName => GetAttributeValue<AssemblyCompanyFolderAttribute>();

        /// <summary>Gets the company shortcut folder name.</summary>
        /// <remarks>Set by our custom CompanyShortcutFolderName assembly attribute.</remarks>
        public static string CompanyShortcutFolderName => GetAttributeValue<AssemblyCompanyShortcutFolderAttribute>();

        /// <summary>Gets the CompanyName version resource property.</summary>
        /// <remarks>Should not be branded.</remarks>
        public static string CompanyName => ThisVersionInfo.CompanyName;

        /// <summary>Gets the LegalCopyright version resource property.</summary>
        /// <remarks>Should not be branded.</remarks>
        public static string Copyright => ThisVersionInfo.LegalCopyright;

        /// <summary>Gets the product brand string.</summary>
        /// <remarks>Set by our custom ProductBrand assembly attribute.</remarks>
        public static string ProductBrand => GetAttributeValue<AssemblyProductBrandAttribute>();

        /// <summary>Gets the branded ProductName version resource property.</summary>
        /// <remarks>
        /// Uses our custom JalvitorProduct assembly attribute if running in Jalvitor mode, otherwise uses the ProductName version resource property.
        /// </remarks>
        public static string ProductName
        {
            get
            {
                // Nothing here is cached: each read consults LocalConfig.Current and rereads the
                // version resource, so a mode change shows on the next read.
                if (IsJalvitor)
                    return GetAttributeValue<AssemblyJalvitorProductAttribute>();

                // Outside Jalvitor mode the name comes from this assembly's file version resource,
                // not from a custom attribute.
                return ThisVersionInfo.ProductName;
            }
        }

        /// <summary>
        /// Gets the product version.
        /// </summary>
        /// <remarks>
        /// It may seem odd that we're reading the product version in a full-fledged object, yet seem only
        /// interested in its string representation. The reason for this design is to make it more futureproof
        /// when we decide to couple with other attributes (like build info).
        /// </remarks>
        public static Version ProductVersion => new Version(ThisVersionInfo.ProductVersion);

        /// <summary>Gets the product folder name.</summary>
        /// <remarks>Uses our custom JalvitorProductFolder assembly attribute if running in Jalvitor mode, otherwise uses ProductFolder.</remarks>
        public static string ProductFolderName
        {
            get
            {
                // In Jalvitor mode this returns Evritro\PrintAgent, a two-level relative path, so
                // combining it with a root yields nested folders.
                if (IsJalvitor)
                    return GetAttributeValue<AssemblyJalvitorProductFolderAttribute>();
                return GetAttributeValue<AssemblyProductFolderAttribute>();
            }
        }

        /// <summary>Gets the product short name.</summary>
        /// <remarks>Uses our custom JalvitorProductShort assembly attribute if running in Jalvitor mode, otherwise uses ProductShort.</remarks>
        public static string ProductShortName
        {
            get
            {
                // GetBrandedName uses this value as its prefix, so it switches with the mode too.
                if (IsJalvitor)
                    return GetAttributeValue<AssemblyJalvitorProductShortAttribute>();
                return GetAttributeValue<AssemblyProductShortAttribute>();
            }
        }

        /// <summary>
        /// Gets the contents of 'Powered by ...' labels in corporate OEM scenarios.
        /// </summary>
        public static string PoweredByLabel => GetAttributeValue<AssemblyPoweredByLabelAttribute>();

        #endregion

        #region Unbranded Asssembly/Version Resource Information

        // The assembly of the host process (used mostly for reading the Comments attribute)
        private static Assembly HostVersionAssembly => Assembly.GetEntryAssembly() ?? ThisVersionAssembly;

        // This assembly (used for most product branding)
        private static Assembly ThisVersionAssembly => Assembly.GetExecutingAssembly();

        // The version resources of the host process (used mostly for reading the Comments attribute)
        private static FileVersionInfo HostVersionInfo => FileVersionInfo.GetVersionInfo(HostVersionAssembly.Location);

        // The version resources of this assembly (used for most product branding)
        private static FileVersionInfo ThisVersionInfo => FileVersionInfo.GetVersionInfo(ThisVersionAssembly.Location);

        /// <summary>Determines from LocalConfig whether the agent runs in Jalvitor mode.</summary>
        private static bool IsJalvitor => LocalConfig.Current.PrintAgentType == PrintAgentType.Jalvitor;

        #endregion
    }
}
