/*
 * Contract raising backoff notifications; the action kinds run from none through percentage,
 * advisory and mandatory.
 */
using System;

namespace ElteLix.SecurePullPrint.Service
{
    public interface IServerNotifyBackoffEvent
    {
        event EventHandler<NotifyBackoffEvent> NotifyBackoffEvent;
    }

    public enum NotifyBackoffActionType
    {
        None,
        ByPercentage,
        Advisory,
        Mandatory
    }
}
