/*
 * Contracts for the local print queues on a machine and for the printers users release jobs to.
 * Queue operations take an optional operation context that defaults to null. The queue manager
 * exposes its driver manager and must be disposed, and it raises events as local IPP queues are
 * created or change configuration. Release activity is handled per user: cached targets are read
 * with a cap, while recent ones are downloaded for all users at once.
 */
using System;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Service
{
    public interface IQueueManager : IDisposable
    {
        IDriverManager DriverManager { get; }
        void SyncAndResetQueues();
        /// <summary>
        /// Reports the outcome as a bool rather than returning the created queue.
        /// </summary>
        bool TryCreateQueue(Evritro.Mps.SecurePullPrint.Interfaces.DirectPrinter directPrinter, string userAccountName, IOperationContext context = null);
        /// <summary>
        /// Returns a string for the temporary queue, while UploadTempQueue takes a profile name and
        /// a token in its place.
        /// </summary>
        string CreateTempQueue(string driverId, string configurationId, string networkAddress, string userAccountName, IOperationContext context = null);
        void UploadTempQueue(string driverId, string configurationId, string profileName, string cloudPrintDriversToken, string userAccountName, IOperationContext context = null);
        QueryDirectPrinterQueuesResponse QueryDirectPrintQueues(Evritro.Mps.SecurePullPrint.Interfaces.IUser user, QueryDirectPrinterQueuesRequest request);
        IEnumerable<Evritro.Mps.SecurePullPrint.Interfaces.DirectPrinter> ListInstalledQueues();
        void RestoreDirectPrinters();
        event EventHandler<DirectPrinterEventArgs> LocalIppQueueCreating;
        event EventHandler<DirectPrinterEventArgs> LocalIppQueueCreated;
        event EventHandler<DirectPrinterEventArgs> LocalIppQueueConfigChanged;
    }

    public interface IReleaseActivityManager
    {
        Evritro.Mps.SecurePullPrint.Interfaces.ReleaseTarget[] GetUsersCachedReleaseTargets(Evritro.Mps.SecurePullPrint.Interfaces.User user, int maximum);

        void DownloadUsersRecentReleaseTargets();

        void PostUserReleaseActivity(Evritro.Mps.SecurePullPrint.Interfaces.User user, Evritro.Mps.SecurePullPrint.Interfaces.ReleaseActivity releaseActivity);

        int TrackUser(Evritro.Mps.SecurePullPrint.Interfaces.User user);
    }
}
