namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System.IO;

    /// <summary>
    /// Source of a job's print data.
    /// </summary>
    public interface IJobDataProvider
    {
        /// <summary>
        /// A new stream over the job data as printed; the caller disposes it.
        /// </summary>
        Stream GetJobDataStream();

        /// <summary>
        /// The data in the form it is stored in (e.g. encoded in the job store), or null when
        /// the provider holds no stored form.
        /// </summary>
        Stream GetStreamAsPersisted();
    }
}
