/*
 * Contract for print driver handling: cloud and local driver listings and a cache refresh, per-ID
 * lookups, downloads of drivers and their configurations, file names derived from driver and
 * configuration IDs, uploads, and a V4 check.
 */
using System;
using System.Collections.Generic;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    public interface IDriverManager
    {
        void RefreshDriverInfoCache();
        IEnumerable<DriverInfo> ListCloudDriverInfo();
        IEnumerable<DriverInfo> ListLocalDriverInfo();
        /// <summary>
        /// nullableDriverId may be null, and refresh defaults to false when omitted.
        /// </summary>
        DriverInfo GetCloudDriverInfo(Guid? nullableDriverId, bool refresh = false);
        DriverInfo GetLocalDriverInfo(Guid? nullableDriverId);
        /// <summary>
        /// The operation context is optional here and on the other download and upload methods, so
        /// callers outside an IOperationManager operation can omit it.
        /// </summary>
        string EnsureDriverDownloaded(DriverInfo driverInfo, IOperationContext operationContext = null);
        string EnsureDriverConfigDownloaded(DriverInfo driverInfo, DriverConfig driverConfig, IOperationContext operationContext = null);

        string GetDriverFileName(Guid driverId);
        string GetDriverConfigFileName(Guid driverId, Guid configurationId);
        void UploadDriver(string driverFile, DriverInfo driver, string driverUploadToken, IOperationContext context = null);
        void UploadDriverConfig(string configFile, DriverInfo driver, string cloudPrintDriversToken, IOperationContext context = null);

        bool IsV4Enabled();
    }
}
