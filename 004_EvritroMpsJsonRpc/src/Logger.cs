using System;

namespace Evritro.Mps.JsonRpc
{
    /// <summary>
    /// Log of this library. The host hands every entry on through Redirect; without one, entries go
    /// to the trace listeners.
    /// </summary>
    public static class Logger
    {
        public static Action<LogData> Redirect { get; set; }

        public static void Info(string format, params object[] args)
        {
            Write(LogLevel.Info, format, args);
        }

        public static void Warning(string format, params object[] args)
        {
            Write(LogLevel.Warn, format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write(LogLevel.Error, format, args);
        }

        private static void Write(LogLevel level, string format, object[] args)
        {
            // A message without arguments is taken as it is, so braces in it need no escaping.
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            Action<LogData> redirect = Redirect;
            if (redirect != null)
            {
                redirect(new LogData(level, message));
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(message, level.ToString());
            }
        }
    }
}
