namespace ElteLix.SecurePullPrint.Core
{
    using System;
    using System.IO;
    using Evritro.Mps.SecurePullPrint.Interfaces;

    /// <summary>
    /// Job data held in memory; each read gets its own read-only stream over the bytes.
    /// </summary>
    public class InMemoryJobDataProvider : IJobDataProvider
    {
        private readonly byte[] _data;

        public InMemoryJobDataProvider(byte[] data)
        {
            _data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public Stream GetJobDataStream()
        {
            return new MemoryStream(_data, false);
        }

        /// <summary>
        /// The data is not persisted anywhere, so there is no persisted form.
        /// </summary>
        public Stream GetStreamAsPersisted()
        {
            return null;
        }
    }
}
