/*
 * Turns an exception and its chain of inner exceptions into a multi-line text report for logging.
 * Format walks the chain and writes, for each level, a numbered header, the type name, every
 * public property value read by reflection, and the stack trace when there is one.
 * FormatExceptionNoThrow wraps Format so that a failure while reading properties gives a short
 * fallback text instead of an exception.
 */
using System;
using System.Reflection;
using System.Text;

namespace ElteLix.SecurePullPrint.Core
{
    public sealed class ExceptionFormatter : ICustomFormatter
    {
        // Format the output of the exception details
        private const string TextSeparator = "=============================================";

        /// <summary>
        /// The format string is not used; only the provider is, for the section number. A null arg
        /// throws, and any object that is not an exception gives an empty string.
        /// </summary>
        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            if (arg == null) throw new ArgumentNullException(nameof(arg));
            var exception = arg as Exception;
            if (exception == null) return string.Empty;

            var outputMessage = new StringBuilder();

            var count = 1;
            outputMessage.AppendFormat("Exception...");
            // Each pass moves to the inner exception and bumps the section number. An exception
            // with one inner exception therefore gives sections 1) and 2), outermost first.
            for (var e = exception; e != null; e = e.InnerException, count = count + 1)
            {
                outputMessage.AppendFormat("{0}{0}{1}) Exception Information{0}{2}", Environment.NewLine, count.ToString(formatProvider), TextSeparator);
                outputMessage.AppendFormat("{0}Exception Type: {1}", Environment.NewLine, e.GetType().FullName);

                PropertyInfo[] properties = e.GetType().GetProperties();
                foreach (PropertyInfo property in properties)
                {
                    // The skipped properties are printed elsewhere (stack trace), walked by the
                    // loop (inner exception), or left out of the report.
                    if ((property.Name != "InnerException") && (property.Name != "StackTrace") && (property.Name != "TargetSite") && (property.Name != "DataDictionaryMessage") && (property.Name != "Data"))
                    {
                        // A property getter that throws makes Format throw, and
                        // FormatExceptionNoThrow catches that.
                        if (property.GetValue(e, null) == null)
                            outputMessage.AppendFormat("{0}{1}: NULL", Environment.NewLine, property.Name);
                        else
                            outputMessage.AppendFormat("{0}{1}: {2}", Environment.NewLine, property.Name, property.GetValue(e, null));
                    }
                }

                if (e.StackTrace != null)
                {
                    outputMessage.AppendFormat("{0}{0}StackTrace Information{0}{1}", Environment.NewLine, TextSeparator);
                    outputMessage.AppendFormat("{0}{1}", Environment.NewLine, e.StackTrace);
                }
            }
            outputMessage.AppendFormat("{0}", Environment.NewLine);

            return outputMessage.ToString();
        }

        public string FormatExceptionNoThrow(Exception exception)
        {
            try
            {
                // Invariant culture keeps the section numbers independent of the machine's locale.
                return Format(string.Empty, exception, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception fee)
            {
                /*
                  Format() just blew its top...
                  Trying to format an exception triggered an exception...
                  However, for this function, it's NOT worth reporting the new error,
                  unless of course we know of how to better provide the original error...
                  */
                string returnString = $"Exception...{Environment.NewLine}";
                // The fallback names the original exception's type and message next to the error
                // raised while formatting.
                returnString += $"  - Cannot format the exception '{exception.GetType().Name}' with error {fee.Message}{Environment.NewLine}";
                returnString += $"  - Original Exception: {exception.Message}";
                return returnString;
            }
        }
    }
}
