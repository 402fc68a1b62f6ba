using System.Diagnostics;

namespace ElteLix.IppCore.Net
{
    /// <summary>
    /// Trace output of the HTTP layer. Like the server's TraceLogger, it is silent unless
    /// configuration enables the "ippcore.net" switch.
    /// </summary>
    static class Logger
    {
        static BooleanSwitch Switch = new BooleanSwitch("ippcore.net", "", "0");

        public static void Log(string format, params object[] args)
        {
            if (Switch.Enabled)
                Trace.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args), "ippcore.net");
        }
    }
}
