/*
 * Supplies IPP printers with job data storage backed by temporary files, creating a new store on
 * every Create call.
 */
using ElteLix.IppCore;
using ElteLix.SecurePullPrint.JobManager.JobStore;

namespace ElteLix.SecurePullPrint.Service.Ipp
{
    class JobDataStorageFactory : IJobDataStorageFactory
    {
        public IJobDataStorage Create()
        {
            return new TempFileJobDataStorage();
        }

        /// <summary>
        /// Exposes the temp-file provider's length and streams through explicit IJobDataStorage
        /// members that forward to the inherited ones.
        /// </summary>
        class TempFileJobDataStorage : TempFileJobDataProvider, IJobDataStorage
        {
            public TempFileJobDataStorage()
                : base(null)
            {
            }

            int IJobDataStorage.JobDataLength => JobDataLength;

            System.IO.Stream IJobDataStorage.OpenWrite()
            {
                return OpenWrite();
            }

            System.IO.Stream IJobDataStorage.OpenRead()
            {
                return OpenRead();
            }
        }
    }
}
