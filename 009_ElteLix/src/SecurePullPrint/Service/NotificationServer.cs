/*
 * Keeps one bounded queue of notifications per user, keyed by lowercased "name@domain". Adding a
 * notification enqueues it, trims the queue to 50, asks the user's desktop session to show the
 * notification UI and raises `NotificationAdded`. Reading a queue drops entries older than eight
 * hours and returns the newest first. Acknowledging removes everything older than the acknowledged
 * time. A lock on the dictionary guards the lookup and creation of queues, and a lock on each
 * queue guards its contents.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.SecurePullPrint.Service
{
    class NotificationServer : INotificationServer
    {
        public NotificationServer()
        {
            Logger.Log("[NotificationServer.ctor] NotificationServer constructed.");
        }

        const int MaxQueueLength = 50;

        private readonly Dictionary<string, Queue<Notification>> _notifications = new Dictionary<string, Queue<Notification>>();

        public event EventHandler<NotificationEventArgs> NotificationAdded;

        /// <summary>
        /// Returns an empty array when the user has no queue. A `maximum` of 0 yields an empty
        /// array, although the stale entries are still removed.
        /// </summary>
        public Notification[] GetNotifications(IUser user, int maximum)
        {
            var notificationQueue = GetNotificationQueue(user);
            if (notificationQueue == null)
            {
                Logger.LogVerbose($"[GetNotifications] Warning - notification queue not found for {user.Name}@{user.Domain}/{user.NormalizedDomain}");
                return Array.Empty<Notification>();
            }

            lock (notificationQueue)
            {
                // Receiving a notification from user discard older notifications
                var oldestUtcTime = DateTime.UtcNow - TimeSpan.FromHours(8);
                while (notificationQueue.Count > 0 && notificationQueue.Peek().UtcTime < oldestUtcTime)
                {
                    notificationQueue.Dequeue();
                }

                // The queue holds the oldest entry first, so reversing it puts the newest
                // notifications at the front of the result.
                return notificationQueue.Reverse().Take(maximum).ToArray();
            }
        }

        public void AddNotification(Notification notification)
        {
            Logger.LogVerbose($"[NotificationServer.AddNotification] {notification.MessageCode} to user {notification.UserName}");

            var user = UserFactory.UserFrom(notification.UserName, notification.DomainName);
            var notificationQueue = GetOrCreateNotificationQueue(user);
            lock (notificationQueue)
            {
                notificationQueue.Enqueue(notification);
                // When a new entry pushes the count past 50, the oldest entries are dropped until
                // 50 remain.
                while (notificationQueue.Count > MaxQueueLength)
                {
                    notificationQueue.Dequeue();
                }
            }

            // The UI is started and the event raised outside the queue lock.
            ActivateNotificationClient(user);

            NotificationAdded?.Invoke(this, new NotificationEventArgs(notification));
        }

        public void AcknowledgeNotification(IUser user, DateTime lastUctTime)
        {
            // The user will continue to receive notifications until we receive an
            //  acknowledgement with a time greater than the last notification time.
            // The logic is to dequeue if queue.Peek().UtcTime < lastUctTime. So using the original time for
            // acknowledgement will result in the last notification not being dequeued and it will continue
            // to be returned from GetNotification.
            lastUctTime += TimeSpan.FromMilliseconds(10);

            var notificationQueue = GetNotificationQueue(user);
            if (notificationQueue == null)
            {
                Logger.LogVerbose($"[AcknowledgeNotification] Warning - notification queue not found for {user.Name}@{user.Domain}/{user.NormalizedDomain}");
                return;
            }

            lock (notificationQueue)
            {
                // user has seen this notification, so we can discard any notifications older than it
                while (notificationQueue.Count > 0 && notificationQueue.Peek().UtcTime < lastUctTime)
                {
                    notificationQueue.Dequeue();
                }
            }
        }

        private Queue<Notification> GetNotificationQueueForKey(string key)
        {
            // Keys are lowercased here as well, so lookups on any spelling match the lowercased
            // keys used when queues are created.
            if (!_notifications.TryGetValue(key.ToLowerInvariant(), out var queue))
            {
                return null;
            }
            return queue;
        }

        private Queue<Notification> GetOrCreateNotificationQueue(IUser user)
        {
            // Queues are always created under the user's `Domain`. The `NormalizedDomain` form is
            // only tried as a fallback when reading.
            var normalizedUserKey = $"{user.Name}@{user.Domain}".ToLowerInvariant();
            Queue<Notification> notificationQueue;
            lock (_notifications)
            {
                notificationQueue = GetNotificationQueueForKey(normalizedUserKey);
                if (notificationQueue == null)
                {
                    _notifications[normalizedUserKey] = notificationQueue = new Queue<Notification>();
                }
            }

            return notificationQueue;
        }

        private Queue<Notification> GetNotificationQueue(IUser user)
        {
            lock (_notifications)
            {
                // The exact domain is tried first, and the normalized domain is used only when no
                // queue exists for the exact one.
                return GetNotificationQueueForKey($"{user.Name}@{user.Domain}") ?? GetNotificationQueueForKey($"{user.Name}@{user.NormalizedDomain}");
            }
        }

        /// <summary>
        /// Nothing starts on a print server, or when no session is found for the user.
        /// </summary>
        private void ActivateNotificationClient(User user)
        {
            if (ServiceLocator.Registry.IsPrintServer)
            {
                return;
            }

            var sessionId = ServiceLocator.Users.FindUserSession(user.Name, user.Domain, user.IsLocal);
            if (sessionId < 0)
            {
                Logger.Log("[NotificationServer.ActivateNotificationClient] cannot find the user session, {0}@{1}", user.Name, user.Domain);
                return;
            }

            ServiceLocator.Users.StartPrintScoutUi(sessionId, "--notify-new-jobs");
        }
    }
}
