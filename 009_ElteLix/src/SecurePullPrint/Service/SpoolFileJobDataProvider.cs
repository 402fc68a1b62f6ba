using System;
using System.IO;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Job data provider that reads the spool file from disk when a job is released for printing.
    /// </summary>
    internal class SpoolFileJobDataProvider : IJobDataProvider
    {
        private readonly string _filename;

        public SpoolFileJobDataProvider(string filename)
        {
            // A null path fails here, so every later open has a path to use.
            _filename = filename ?? throw new ArgumentNullException(nameof(filename));
        }

        public Stream GetJobDataStream()
        {
            // Each call opens a new read-only stream on the file, and the caller must dispose it;
            // a missing file throws here, at release time, not at construction.
            return File.OpenRead(_filename);
        }

        public Stream GetStreamAsPersisted()
        {
            return null;
        }
    }
}
