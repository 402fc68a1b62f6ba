namespace ElteLix.SecurePullPrint.Core
{
    using System;

    /// <summary>
    /// Raises EventReported for every event reported through ITelemetry.
    /// </summary>
    public interface ITelemetryEventPublisher
    {
        event EventHandler<TelemetryEventArgs> EventReported;
    }
}
