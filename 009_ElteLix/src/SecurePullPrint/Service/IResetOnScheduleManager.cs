/*
 * Disposable contract that starts and stops a scheduled reset.
 */
using System;

namespace ElteLix.SecurePullPrint.Service
{
    public interface IResetOnScheduleManager : IDisposable
    {
        void StartResetOnSchedule();
        void StopResetOnSchedule();
    }
}
