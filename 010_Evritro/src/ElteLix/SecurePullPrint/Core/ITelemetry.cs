namespace ElteLix.SecurePullPrint.Core
{
    /// <summary>
    /// Accepts telemetry events for reporting.
    /// </summary>
    public interface ITelemetry
    {
        void ReportEvent(TelemetryEvent telemetryEvent);
    }
}
