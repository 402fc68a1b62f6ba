/*
 * Renders an exception, and each exception nested through InnerException, as one multi-line text
 * block with the outermost first. For each level the loop writes a numbered header, the exception
 * type, each remaining public property read by reflection, and the stack trace when there is one.
 * It then moves to the inner exception.
 */
using System;
using System.Text;

namespace ElteLix.PrintAgent.Logging
{
    public sealed class ExceptionFormatter: ICustomFormatter
    {
        public static readonly ICustomFormatter Instance = new ExceptionFormatter();

        private const string TextSeparator = "=============================================";

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            // When a custom formatter returns null, String.Format falls back to the argument's
            // default formatting, so non-exceptions are left to that path.
            if (arg == null)
            {
                return null;
            }

            var exception = arg as Exception;
            if (exception == null)
            {
                return null;
            }

            var builder = new StringBuilder();
            int nestedExceptionLevel = 1;

            builder.AppendFormat("Exception...");

            do
            {
                builder.AppendFormat("{0}{0}{1}) Exception Information{0}{2}", Environment.NewLine,
                                    nestedExceptionLevel.ToString(formatProvider), TextSeparator);

                builder.AppendFormat("{0}Exception Type: {1}", Environment.NewLine, exception.GetType().FullName);
                foreach (var pi in exception.GetType().GetProperties())
                {
                    // InnerException and StackTrace are left out here because the loop prints them
                    // as their own sections.
                    if (pi.Name != "InnerException" && pi.Name != "StackTrace" && pi.Name != "TargetSite" && pi.Name != "DataDictionaryMessage" && pi.Name != "Data")
                    {
                        if (pi.GetValue(exception, null) == null)
                        {
                            builder.AppendFormat("{0}{1}: NULL", Environment.NewLine, pi.Name);
                        }
                        else
                        {
                            builder.AppendFormat("{0}{1}: {2}", Environment.NewLine, pi.Name, pi.GetValue(exception, null));
                        }
                    }
                }

                if (exception.StackTrace != null)
                {
                    builder.AppendFormat("{0}{0}StackTrace Information{0}{1}", Environment.NewLine, TextSeparator);
                    builder.AppendFormat("{0}{1}", Environment.NewLine, exception.StackTrace);
                }

                // Example: an exception that wraps one inner exception yields sections numbered 1)
                // and 2), and the loop stops when InnerException is null.
                ++nestedExceptionLevel;
                exception = exception.InnerException;
            } while (exception != null);

            builder.AppendFormat("{0}", Environment.NewLine);

            return builder.ToString();
        }
    }
}
