/*
 * Converts DateTime values to and from strings in two invariant formats for serialized fields. The
 * round-trip "o" form keeps full precision and the Kind, and the sortable "s" form keeps whole
 * seconds with no offset. Both readers map null or empty input to DateTime.MinValue.
 */
namespace ElteLix.SecurePullPrint.Core
{
    using System;
    using System.Globalization;

    public static class DateTimeExtension
    {
        public static string RoundTripToString(this DateTime time)
        {
            return time.ToString("o", CultureInfo.InvariantCulture);
        }

        public static DateTime RoundTripToDateTime(this string timeString)
        {
            // Malformed non-empty text is not caught, so DateTime.Parse throws FormatException for
            // it.
            if (string.IsNullOrEmpty(timeString))
            {
                return DateTime.MinValue;
            }

            return DateTime.Parse(
                timeString,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind);
        }

        /// <summary>
        /// Drops fractional seconds and any offset, so a stored value may read back slightly
        /// earlier than it was written.
        /// </summary>
        public static string SortableToString(this DateTime time)
        {
            return time.ToString("s", CultureInfo.InvariantCulture);
        }

        public static DateTime SortableToDateTime(this string timeString)
        {
            if (string.IsNullOrEmpty(timeString))
            {
                return DateTime.MinValue;
            }

            // The text is treated as UTC because it carries no zone of its own. Unparseable text
            // gives MinValue rather than an exception.
            if (DateTime.TryParseExact(
                timeString,
                "s",
                null,
                    DateTimeStyles.AssumeUniversal,
                    out var result))
            {
                return result;
            }

            return DateTime.MinValue;
        }
    }
}
