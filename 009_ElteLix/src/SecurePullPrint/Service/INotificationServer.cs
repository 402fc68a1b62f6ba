/*
 * Contract for per-user notifications: adding one, a NotificationAdded event, a user acknowledging
 * up to a UTC time, and reads capped at a maximum count.
 */
using System;
using System.Collections.Concurrent;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
	public interface INotificationServer
	{
		event EventHandler<NotificationEventArgs> NotificationAdded;

		void AddNotification(Notification notification);

		void AcknowledgeNotification(IUser user, DateTime lastUctTime);

		Notification[] GetNotifications(IUser user, int maximum);
	}
}
