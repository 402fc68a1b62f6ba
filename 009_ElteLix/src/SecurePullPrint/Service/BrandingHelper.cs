/*
 * Resolves branding strings by reading assembly attributes and file version info on every property
 * access, with nothing cached. Title, Comments and ProductVersionString come from the entry
 * assembly, falling back to this assembly when there is none; all other values come from this
 * assembly. A missing or duplicated attribute makes the attribute-based properties throw.
 */
namespace ElteLix.SecurePullPrint.Service
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Provides support for resolving all of the branding meta-data for Pull Print.
    /// </summary>
    public static class BrandingHelper
    {
        private static T GetAttribute<T>(Assembly assembly) where T : Attribute
        {
            // Single throws when the attribute is absent or declared more than once, so callers
            // get an exception rather than null.
            return assembly.GetCustomAttributes(typeof(T), false).Cast<T>().Single();
        }

        private static string GetAttributeValue<T>() where T : AssemblyAttribute
        {
            return GetAttribute<T>(ThisVersionAssembly).Value;
        }

        public static string GetBrandedName(string name)
        {
            // A short name of "Pull" and a name of "Agent" yields "Pull Agent".
            return string.Format(CultureInfo.CurrentCulture, "{0} {1}", ProductShortName, name);
        }
        public static string Comments => HostVersionInfo.Comments;
        public static string Title => GetAttribute<AssemblyTitleAttribute>(HostVersionAssembly).Title;
        public static string CompanyFolderName => GetAttributeValue<AssemblyCompanyFolderAttribute>();
        public static string CompanyShortcutFolderName => GetAttributeValue<AssemblyCompanyShortcutFolderAttribute>();
        public static string CompanyName => ThisVersionInfo.CompanyName;
        public static string Copyright => ThisVersionInfo.LegalCopyright;
        public static string ProductBrand => GetAttributeValue<AssemblyProductBrandAttribute>();
        public static string ProductName => ThisVersionInfo.ProductName;
        public static string ProductVersionString => HostVersionInfo.ProductVersion;
        public static string ProductFolderName => GetAttributeValue<AssemblyProductFolderAttribute>();
        public static string ProductShortName => GetAttributeValue<AssemblyProductShortAttribute>();
        public static string PoweredByLabel => GetAttributeValue<AssemblyPoweredByLabelAttribute>();

        /// <summary>
        /// GetEntryAssembly can return null, for example when called from unmanaged code, hence the
        /// fallback.
        /// </summary>
        private static Assembly HostVersionAssembly => Assembly.GetEntryAssembly() ?? ThisVersionAssembly;
        private static Assembly ThisVersionAssembly => Assembly.GetExecutingAssembly();

        /// <summary>
        /// Location is the path of the loaded file, whose version info is read again on each call.
        /// </summary>
        private static FileVersionInfo HostVersionInfo => FileVersionInfo.GetVersionInfo(HostVersionAssembly.Location);
        private static FileVersionInfo ThisVersionInfo => FileVersionInfo.GetVersionInfo(ThisVersionAssembly.Location);
    }
}
