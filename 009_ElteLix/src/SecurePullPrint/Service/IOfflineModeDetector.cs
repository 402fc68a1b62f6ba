using ElteLix.SecurePullPrint.Core.Common;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// DetectOfflineMode reports whether the state changed, not the mode itself. Read InOfflineMode
    /// for the current mode.
    /// </summary>
    public interface IOfflineModeDetector
    {
        /// <summary>If the service thinks the customer's agent should be running in offline mode (ie, local driver installation mode)</summary>
        bool InOfflineMode { get; }

        /// <summary>Returns true if we changed state</summary>
        /// <param name="nowait">Use the result we already have</param>
        /// <returns>True if we changed state, false if we did not</returns>
        bool DetectOfflineMode(bool nowait = false);

        /// <summary>Clears the cache and runs a new check, call this if backoff was called for example</summary>
        void ReportIssue();
    }
}
