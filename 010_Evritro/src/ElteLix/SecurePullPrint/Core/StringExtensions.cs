namespace ElteLix.SecurePullPrint.Core
{
    public static class StringExtensions
    {
        /// <summary>
        /// Example: "Done..." becomes "Done.". Null and empty strings are returned unchanged.
        /// </summary>
        public static string WithSinglePeriodAtEnd(this string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Trim any existing periods and put back only one
            return s.TrimEnd('.') + ".";
        }
    }
}
