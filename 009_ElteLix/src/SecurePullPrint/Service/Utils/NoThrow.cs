using System;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service.Utils {
    /// <summary>
    /// Runs an action and logs instead of throwing.
    /// </summary>
    public static class NoThrow {
        /// <summary>
        /// Returns true when the action succeeded, false when it threw.
        /// </summary>
        public static bool Run(Action action, string message = null) {
            try {
                action();
                return true;
            }
            catch (Exception ex) {
                Logger.LogError(ex, $"[NoThrow.Run] {message ?? "Action failed."} {ex.Message}");
                return false;
            }
        }
    }
}
