using System.IO;
using System.Linq;

namespace ElteLix.IppCore
{
    /// <summary>
    /// An <see cref="IJobReleaser"/> to store the printed data into a folder.
    /// </summary>
    public class FileDumpJobReleaser : IJobReleaser
    {
        /// <summary>
        /// Gets the folder full path to store dumped files.
        /// </summary>
        public string JobDumpFolder { get; private set; }

        /// <summary>
        /// Initializes a new instance of <see cref="FileDumpJobReleaser"/> class.
        /// </summary>
        /// <param name="dumpFolder"><see cref="JobDumpFolder"/></param>
        public FileDumpJobReleaser(string dumpFolder)
        {
            JobDumpFolder = dumpFolder;

            // CreateDirectory also creates missing parent folders. It is done once at
            // construction, so a folder deleted later is not recreated.
            if (!Directory.Exists(JobDumpFolder))
            {
                Directory.CreateDirectory(JobDumpFolder);
            }
        }

        /// <summary>
        /// Releases the <paramref name="job"/> to the preset folder.
        /// </summary>
        /// <seealso cref="JobDumpFolder"/>
        /// <param name="job">The job to release</param>
        public void ReleaseJob(IppJobObject job)
        {
            // Builds "[user] job-name" and strips characters that are illegal in a file name. For
            // example, a name containing '/' or ':' loses those characters.
            var invalidChars = Path.GetInvalidFileNameChars();

            // Gets the actual filename from job info/requesting-user-name and job-name
            var actualName =
                new string(("[" + job.JobOriginatingUserName + "] " + job.JobName).Where(c => !invalidChars.Contains(c)).ToArray());

            // Ensure that it is a pdf file.
            if (!actualName.EndsWith(".pdf", System.StringComparison.OrdinalIgnoreCase))
            {
                // ".pdf" is added only when the document format ends in "pdf". A null format
                // counts as empty and gets no extension.
                if ((job.JobInfo.DocumentFormat ?? "").EndsWith("pdf", System.StringComparison.OrdinalIgnoreCase))
                    actualName += ".pdf";
            }

            // A job with the same user and job name overwrites the earlier file.
            string path = Path.Combine(JobDumpFolder, actualName);

            // Any write failure is swallowed. Tag then holds a message instead of the path, so
            // callers must tell the two apart by content.
            try
            {
                File.WriteAllBytes(path, job.JobInfo.JobDataStorage.GetBytes());
                job.Tag = path;
            }
            catch
            {
                job.Tag = "Failed to dump to disk.";
            }
        }
    }
}
