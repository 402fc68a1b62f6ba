using System.Diagnostics;
using System.Linq;

namespace ElteLix.PrintAgent
{
    public static class UpdaterHelper
    {
        /// <summary>
        /// True while an updater the agent starts (PrintAgentUpdater, run by /bin/sh on macOS) is
        /// running.
        /// </summary>
        public static bool IsKnownUpdaterRunning()
        {
            return Process.GetProcesses().Any(p =>
            {
                try
                {
                    return p.ProcessName.StartsWith("PrintAgentUpdater", System.StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            });
        }
    }
}
