// Stand-in for the maker's ElteLix.AssetManagement library: conversions of loosely typed values
// (asset data values are plain objects).
using System;
using System.Globalization;

namespace ElteLix.AssetManagement.Library.ExtensionMethods
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Converts the value to T: null gives default(T), a T is returned as it is, enums are
        /// parsed from their name or number, other values go through Convert (invariant culture).
        /// Nullable targets convert to their underlying type.
        /// </summary>
        public static T ChangeType<T>(this object value)
        {
            if (value == null)
            {
                return default(T);
            }

            if (value is T same)
            {
                return same;
            }

            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum)
            {
                var text = value as string;
                return (T)(text != null ? Enum.Parse(type, text, true) : Enum.ToObject(type, value));
            }

            if (type == typeof(string))
            {
                return (T)(object)Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value as T, or null when it is not a T.
        /// </summary>
        public static T As<T>(this object value) where T : class
        {
            return value as T;
        }
    }
}
