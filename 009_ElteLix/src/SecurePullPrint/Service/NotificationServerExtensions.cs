/*
 * Wraps a notification for the `NotificationAdded` event and adds two helpers to
 * `INotificationServer`. The helpers build a ready-to-release or upload-failed notification for a
 * named user, with the document name as the only message parameter, and queue it through
 * `AddNotification`.
 */
using System;
using System.Collections.Generic;
using ElteLix.SecurePullPrint.Core;
using System.Security.Principal;

namespace ElteLix.SecurePullPrint.Service
{
    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(Notification notification)
        {
            this.Notification = notification;
        }

        /// <summary>
        /// The setter is private, so the wrapped notification cannot be swapped after the event
        /// arguments are built.
        /// </summary>
        public Notification Notification { get; private set; }
    }

    public static class NotificationServerExtensions
    {
        /// <summary>
        /// Unlike the job-based messages elsewhere, these parameters carry no "JobId" and no cost
        /// details.
        /// </summary>
        public static void NotifyJobReadyToRelease(this INotificationServer notificationServer, string userName, string domainName, string documentName)
        {
            var dict = new Dictionary<string, string>
            {
                ["DocumentName"] = documentName,
            };

            var notification = new Notification
            {
                UserName = userName,
                DomainName = domainName,
                Type = NotificationType.ReadyToRelease,
                MessageCode = "PrintScoutErrors.JobReadyToRelease",
                MessageParameters = dict,
            };
            notificationServer.AddNotification(notification);
        }

        /// <summary>
        /// Uses the same message code as the job-based upload-failure message, but with only the
        /// document name as a parameter.
        /// </summary>
        public static void NotifyJobUploadFailed(this INotificationServer notificationServer, string userName, string domainName, string documentName)
        {
            var dict = new Dictionary<string, string>
            {
                ["DocumentName"] = documentName,
            };

            var notification = new Notification
            {
                UserName = userName,
                DomainName = domainName,
                Type = NotificationType.Error,
                MessageCode = "PrintScoutErrors.JobUploadFailed",
                MessageParameters = dict,
            };
            notificationServer.AddNotification(notification);
        }
    }
}
