using System;
using ElteLix.SecurePullPrint.JobManager;

namespace ElteLix.SecurePullPrint.Service.DeviceDiscovery
{
    /// <summary>
    /// Printer discovery and MAC address lookups (DeviceManager).
    /// </summary>
    public interface IDeviceManager
    {
        /// <summary>
        /// Starts a discovery in the background; a null networkRange scans the local subnets.
        /// </summary>
        void RunDeviceDiscoveryTask(string networkRange, Guid discoveryTicket = default);

        string GetMacAddress(Printer printer, Guid operationId);
    }
}
