/*
 * Forwards telemetry events raised by the publisher to the cloud gateway. It subscribes in the
 * constructor and unsubscribes in Dispose. Each event is wrapped in a DTO with a new record id,
 * plus the customer id, version and OS details captured once when the dispatcher is created.
 * Gateway errors are logged and swallowed, so a failed report never propagates back into the
 * publisher's raise call.
 */
using System;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.Utils;

namespace ElteLix.SecurePullPrint.Service
{
    internal class TelemetryEventDispatcher : IDisposable
    {
        private readonly ICloudApiGateway _cloudApiGateway;
        private readonly ITelemetryEventPublisher _telemetryEventPublisher;

        private readonly Guid _customerId;
        private readonly string _scoutVersion;
        private readonly string _sourceOS = Utils.Utils.GetOSPlatform();
        private readonly string _sourceOSVersion = System.Environment.OSVersion.Version.ToString();

        public TelemetryEventDispatcher(ICloudApiGateway cloudApiGateway, ITelemetryEventPublisher telemetryEventPublisher, Func<Guid> customerIdProvider, Func<string> scoutVersionProvider)
        {
            _cloudApiGateway = cloudApiGateway ?? throw new ArgumentNullException(nameof(cloudApiGateway));
            _telemetryEventPublisher = telemetryEventPublisher ?? throw new ArgumentNullException(nameof(telemetryEventPublisher));
            // Both providers are invoked only here, so events sent later carry the values from
            // construction even if the customer id or version changes.
            _customerId = customerIdProvider.Invoke();
            _scoutVersion = scoutVersionProvider.Invoke();
            _telemetryEventPublisher.EventReported += OnEventReported;

            Logger.Log($"[TelemetryEventDispatcher.ctor] Subscribed to telemetry event publisher. ScoutCoreVersion:{_scoutVersion}");
        }

        private void OnEventReported(object sender, TelemetryEventArgs args)
        {
            Logger.Log($"[TelemetryEventDispatcher.OnEventReported] {args.Event}");
            var eventDto = new TelemetryEventDto
            {
                RecordId = Guid.NewGuid(),
                CustomerId = _customerId,               
                
                EventName = args.Event.EventName,
                Timestamp = args.Event.DateTime, // When event is generated
                MetricsData = args.Event.MetricData,
                
                Source = "PrintScout",
                SourceVersion = _scoutVersion,
                SourceOS = _sourceOS,
                SourceOSVersion = _sourceOSVersion,
            };

            try
            {
                // Sent synchronously on the thread that raised the event, so a slow gateway delays
                // the publisher's caller.
                _cloudApiGateway.ReportTelemetryEvent(eventDto);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[TelemetryEventDispatcher.OnEventReported] Log exception and continue.");
            }
        }

        public void Dispose()
        {
            // Releases the subscription. Until this runs, the publisher keeps a reference to this
            // instance and events keep being forwarded.
            _telemetryEventPublisher.EventReported -= OnEventReported;
        }
    }
}
