/*
 * Receives remote commands for this print site and passes them on. Job deletion and release go to
 * the job manager, push printing builds a PushPrint over that same job manager, discovery goes to
 * the device manager, and a settings change invalidates the settings manager. Release and push
 * requests are rejected with InvalidOperationException, before any work starts, unless the target
 * printer answers on port 9100 or 631. Backoff notices are logged and raised again to subscribers
 * as a NotifyBackoffEvent. Ping always returns the machine name, and for messages that start with
 * user@domain it also queues a notification for that user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager;
using ElteLix.SecurePullPrint.Service.DeviceDiscovery;
using ElteLix.SecurePullPrint.Service.PushPrint;

namespace ElteLix.SecurePullPrint.Service
{
    public class NotifyBackoffEvent : EventArgs
    {
        public NotifyBackoffEvent(string actionType, int delayUptoSeconds, int backoffMinutes, int percentage)
        {
            // An action name that Enum.TryParse rejects, including null or a name that differs in
            // case, becomes the enum's default value instead of throwing.
            NotifyBackoffActionType type;
            ActionType = Enum.TryParse(actionType, out type)
                ? type
                : default(NotifyBackoffActionType);
            DelayUptoSeconds = delayUptoSeconds;
            BackoffMinutes = backoffMinutes;
            Percentage = percentage;
        }

        public NotifyBackoffActionType ActionType { get; }
        public int DelayUptoSeconds { get; }
        public int BackoffMinutes { get; }
        public int Percentage { get; }
    }
    
    internal class ClientSiteService : IClientSiteService, IServerNotifyBackoffEvent
    {
        private readonly IJobManager _jobManager;
        private readonly INotificationServer _notificationServer;
        private readonly DeviceDiscovery.IDeviceManager _deviceManager;
        private readonly ISettingsManager _settingsManager;
        /// <summary>
        /// Starts with an empty handler so NotifyBackoff can raise the event without a null check,
        /// even when nobody has subscribed.
        /// </summary>
        public event EventHandler<NotifyBackoffEvent> NotifyBackoffEvent = delegate { };

        public ClientSiteService(
            IJobManager jobManager, 
            INotificationServer notificationServer,
            DeviceDiscovery.IDeviceManager deviceManager, 
            ISettingsManager settingsManager)
        {
            _jobManager = jobManager ?? throw new ArgumentNullException(nameof(jobManager));
            _notificationServer = notificationServer ?? throw new ArgumentNullException(nameof(notificationServer));
            _deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            Logger.Log("[ClientSiteService.ctor]");
        }

        public string Ping(string message)
        {
            Logger.Log($"[ClientSiteService.Ping] Message={message}");

            if (message == null)
                message = "";

            // The text before the first space is taken as the user, so "user@corp hello" gives
            // "user@corp", which is split into user and domain. With no space, IndexOf returns -1,
            // the length clamps to 0 and no notification is sent.
            var indexOfSpace = message.IndexOf(' ');
            var user = message.Substring(0, Math.Max(0, indexOfSpace))?.Split('@');
            // Only a prefix with exactly one '@' qualifies; "a@b@c x" splits into three parts and
            // is ignored.
            if (user?.Length == 2)
            {
                var notification = new Core.Notification
                {
                    UserName = user[0],
                    DomainName = user[1],
                    MessageCode = "PrintScoutErrors.Ping",
                    MessageParameters = new Dictionary<string, string> { { "Message", message } }
                };
                _notificationServer.AddNotification(notification);
                Logger.Log("[ClientSiteService] notify user: " + message);
            }
            
            return $@"Hello from {Environment.MachineName}";
        }

        public void DeleteJob(Guid jobId)
        {
            Logger.Log($@"[ClientSiteService.DeleteJob] JobId={jobId}");
            _jobManager.DeleteJob(jobId);
        }

        public void ReleaseJobs(JobReleaseRequest jobReleaseRequest)
        {
            if (jobReleaseRequest == null)
                throw new ArgumentException(nameof(jobReleaseRequest));
            
            // A missing Printer is created and stored back on the request, so the job manager
            // later reads the same object that carries AddressSelected.
            var printer = jobReleaseRequest.Printer ?? (jobReleaseRequest.Printer = new Printer());
            printer.Address = printer.Address ?? jobReleaseRequest.PrinterAddress;
            string hostName = printer.GetHostName();
            string ipAddress = printer.GetIpAddress();

            if (hostName == null && ipAddress == null)
                throw new ArgumentException("HostName or Address must be specified in JobReleaseRequest");

            // The host name is preferred when it resolves within 2 seconds; otherwise the IP is
            // used. That IP may be null when only an unresolvable host name was given, and the
            // reachability check below then rejects the request.
            printer.AddressSelected = IsHostNameResolvable(hostName) ? hostName : ipAddress;
            Logger.Log($@"[ClientSiteService.BatchReleaseJobs] JobReleaseId={jobReleaseRequest.JobReleaseId} JobCount={jobReleaseRequest.Jobs.Count()} HostName='{hostName}' IPAddress='{ipAddress}'");

            ThrowOnPrinterNotReachable(printer.AddressSelected, jobReleaseRequest.JobReleaseId);

            _jobManager.ReleaseJobs(jobReleaseRequest);
        }

        public void PushPrint(PushPrintRequest request)
        {
            if (request == null)
                throw new ArgumentException(nameof(request));

            // The registration code is masked for the log only, so "ABCDEFGH" is logged as
            // "ABCDE****".
            var code = request.Data?.Texts?.FirstOrDefault(x => x.Key == "RegistrationCode").Value;
            if (code?.Length > 5)
                code = code.Substring(0, 5) + "****";
            
            Logger.Log($@"[ClientSiteService.PushPrint] Ticket='{request.Ticket}' printerAddress='{request.PrinterAddress}' code='{code}'");

            // Reachability is checked before the PushPrint is built, so an unreachable printer
            // fails before any template lookup.
            ThrowOnPrinterNotReachable(request.PrinterAddress, request.Ticket);

            var pushPrint = new PushPrint.PushPrint(_jobManager, request);
            if (!pushPrint.IsTemplateAvailable)
                throw new InvalidOperationException("Template not found");           
            pushPrint.Print();
        }

        #region DeviceDiscovery

        public void StartDeviceDiscovery(Guid ticket, string networkRange)
        {
            Logger.Log($"[ClientSiteService.StartDeviceDiscovery] Ticket='{ticket}' networkRange='{networkRange}'");
            _deviceManager.RunDeviceDiscoveryTask(networkRange, ticket);
        } 
        #endregion

        public void NotifySettingsChanged()
        {
            Logger.Log("[ClientSiteService.NotifySettingsChanged]");
            _settingsManager.Invalidate();
        }

        public void NotifyBackoff(string actionType, int delayUptoSeconds, int backoffMinutes, int percentage)
        {
            Logger.Log($"[ClientSiteService.NotifyBackoff] actionType:{actionType}, " +
                       $"delaySeconds:{delayUptoSeconds}, " +
                       $"backoffMinutes:{backoffMinutes}, " +
                       $"percentage:{percentage}");

            NotifyBackoffEvent(this, new NotifyBackoffEvent(actionType, delayUptoSeconds, backoffMinutes, percentage));
        }

        private static bool IsHostNameResolvable(string hostname, int millisecondsTimeout = 2000)
        {
            return !string.IsNullOrEmpty(hostname) && Utilities.IsHostResolvable(hostname, millisecondsTimeout);
        }

        /// <summary>
        /// Logs the rejected request id and throws InvalidOperationException, which ReleaseJobs and
        /// PushPrint let reach their caller.
        /// </summary>
        private static void ThrowOnPrinterNotReachable(string printerAddress, Guid requestId)
        {
            if (IsPrinterReachable(printerAddress))
                return;

            Logger.Log($@"[ClientSiteService.ThrowOnPrinterNotReachable] '{printerAddress}' is not reachable. Reject request {requestId}.");
            throw new InvalidOperationException("Target not reachable");
        }

        /// <summary>
        /// Tries the raw printing port 9100 and then the IPP port 631, stopping at the first that
        /// answers. A null or empty address counts as unreachable without any network attempt.
        /// </summary>
        private static bool IsPrinterReachable(string networkAddress, int millisecondsTimeout = 2000, int[] ports = null)
        {
            if (string.IsNullOrEmpty(networkAddress))
                return false;

            if (ports == null)
                ports = new[] {9100, 631};
            return ports.Any(port => Utilities.IsHostReachable(networkAddress, port, millisecondsTimeout));
        }
    }    
}
