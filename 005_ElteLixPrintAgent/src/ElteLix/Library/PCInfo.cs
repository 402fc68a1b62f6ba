using System;

namespace ElteLix.Library
{
    public static class PCInfo
    {
        /// <summary>
        /// Allows an alternative implementation to get the current underlying operating system environment.
        /// </summary>
        /// <remarks>
        /// This is primarily used to allow the jobhost to work around a compatibility-shim issue that has been 
        /// identified when the application manifest does not specify  a compatibility version.
        /// </remarks>
        public static Func<string> OSPlatFormStringRetriver;

        public static string OSPlatformString
        {
            get
            {
                string os = OSPlatFormStringRetriver?.Invoke();

                // A null retriever, or one returning null or empty, falls back to
                // Environment.OSVersion; the retriever is called on every read.
                if (!String.IsNullOrEmpty(os))
                    return os;

                return Environment.OSVersion.VersionString;
            }
        }
    }
}
