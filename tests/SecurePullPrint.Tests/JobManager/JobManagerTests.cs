/*
 * Integration tests for JobManager. Each test builds a manager over a LocalJobStore in a fresh
 * temporary folder with a fixed 32-byte key. Its upload and download delegates write to and read
 * from the cloud dictionary. The tests cover coded local storage with fallback to the uploaded
 * copy, offline retention when an upload throws, pairing of metadata with raw data, and release of
 * PCL jobs to the CUPS TestPrinter, whose spool files are read back to check the PJL rewriting.
 * Event-driven steps go through Wait, which blocks until the manager raises the expected event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager;
using ElteLix.SecurePullPrint.JobManager.JobStore;
using Evritro.Mps.SecurePullPrint.Interfaces;
using Xunit;
using JM = ElteLix.SecurePullPrint.JobManager.JobManager;
using JobReleaseRequest = ElteLix.SecurePullPrint.JobManager.JobReleaseRequest;

namespace SecurePullPrint.Tests.JobManager
{
    public class JobManagerTests : IDisposable
    {
        const string CupsQueue = "ipp://127.0.0.1:631/printers/TestPrinter";
        /// <summary>
        /// PJL universal exit language sequence; it frames the PJL header at the start and end of
        /// each PCL test job.
        /// </summary>
        const string Uel = "\x1B%-12345X";

        /// <summary>
        /// Unique for each test instance; Dispose deletes it with all its contents.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "jm-" + Guid.NewGuid());
        readonly Guid customer = Guid.NewGuid();
        readonly byte[] key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        /// <summary>
        /// Keyed by job id. The upload delegate fills it and the download delegate reads from it,
        /// so fetching an id that was never uploaded throws KeyNotFoundException.
        /// </summary>
        readonly Dictionary<Guid, byte[]> cloud = new Dictionary<Guid, byte[]>();
        readonly LocalJobStore store;
        /// <summary>
        /// When set, the upload delegate throws IOException, which sends the job down the
        /// upload-failed path.
        /// </summary>
        bool uploadFails;

        public JobManagerTests()
        {
            store = new LocalJobStore(folder, null, customer, key);
        }

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// JobCoder gets the same customer id and key as the store. The last delegate throws for
        /// any URL it is given.
        /// </summary>
        JM CreateManager() => new JM(store, new JobCoder(customer, key, null, null),
            (id, s, user) =>
            {
                if (uploadFails) throw new IOException("cloud unreachable");
                var m = new MemoryStream();
                // Copies the whole stream, so the dictionary holds the bytes exactly as the
                // manager handed them over; the first test searches those bytes for plaintext.
                s.CopyTo(m);
                cloud[id] = m.ToArray();
            },
            id => new MemoryStream(cloud[id]),
            url => throw new NotSupportedException());

        /// <summary>
        /// Latin-1 maps each char to one byte, so PCL escape characters in the test strings reach
        /// the job data unchanged.
        /// </summary>
        static Job NewJob(string data, string pdl = null) => new Job
        {
            Identifier = Guid.NewGuid(),
            SubmittedTime = DateTime.UtcNow,
            DocumentName = "Secret report.docx",
            User = new User { Name = "alice", Domain = "local" },
            JobPdl = pdl,
            JobDataProvider = new InMemoryJobDataProvider(Encoding.Latin1.GetBytes(data))
        };

        static string ReadData(Job job)
        {
            using (var s = job.JobDataProvider.GetJobDataStream())
            using (var r = new StreamReader(s, Encoding.Latin1))
                return r.ReadToEnd();
        }

        /// <summary>
        /// Subscribes before running the action, so an event raised synchronously inside act is
        /// still caught. Returns the recorded event args, or fails if none arrive within 60
        /// seconds.
        /// </summary>
        static T Wait<T>(Action<EventHandler<T>> subscribe, Action act)
        {
            T args = default;
            var done = new ManualResetEventSlim();
            subscribe((s, e) => { args = e; done.Set(); });
            act();
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)), typeof(T).Name + " not raised");
            return args;
        }

        [Fact]
        public void AddedJobIsStoredEncryptedCountedFetchedAndDeleted()
        {
            var manager = CreateManager();
            var job = NewJob("confidential payload 12345");
            Wait<JobUploadedEventArgs>(h => manager.JobUploaded += h, () => manager.AddJob(job));

            // The store names the job file after its Guid. Reading it as Latin-1 allows a plain
            // substring search for the payload and the document name.
            var raw = Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(folder, job.Identifier.ToString())));
            Assert.DoesNotContain("confidential", raw);
            Assert.DoesNotContain("Secret report", raw);
            Assert.Equal(1, manager.GetLocalStoreJobCount());

            var fetched = manager.FetchJob(job.Identifier);
            Assert.Equal("confidential payload 12345", ReadData(fetched));
            Assert.Equal("Secret report.docx", fetched.DocumentName);

            // Deleting clears the local copy, so the next FetchJob can only succeed through the
            // download delegate.
            manager.DeleteJob(job.Identifier);
            Assert.Equal(0, manager.GetLocalStoreJobCount());
            // No longer local: fetched from the cloud copy, which was uploaded coded.
            Assert.DoesNotContain("confidential", Encoding.Latin1.GetString(cloud[job.Identifier]));
            Assert.Equal("confidential payload 12345", ReadData(manager.FetchJob(job.Identifier)));
        }

        [Fact]
        public void FailedUploadKeepsJobAsOffline()
        {
            // The flag is read each time the upload delegate runs, so setting it here makes the
            // first upload fail.
            uploadFails = true;
            var manager = CreateManager();
            var job = NewJob("offline data");
            var e = Wait<JobUploadFailedEventArgs>(h => manager.JobUploadFailed += h, () => manager.AddJob(job));

            Assert.Equal(job.Identifier, e.Job.Identifier);
            // After the failed upload, the job is still listed as offline and its data reads back
            // intact.
            var offline = Assert.Single(manager.GetLocalOfflineJobs());
            Assert.Equal(job.Identifier, offline.Identifier);
            Assert.Equal("offline data", ReadData(offline));
        }

        [Fact]
        public void MetaDataWaitsForRawDataThenJobIsAdded()
        {
            var manager = CreateManager();
            var added = new List<Job>();
            manager.JobAdded += (s, e) => added.Add(e.Job);
            // With no data provider the manager keeps this half waiting, which is why JobAdded has
            // not fired yet.
            var meta = NewJob("");
            meta.JobDataProvider = null;
            meta.MetaData = "{\"PDL\":\"PCL\"}";
            manager.AddJobWithMetaData(meta);
            Assert.Empty(added);

            var raw = NewJob("raw bytes");
            // The raw half shares the identifier but has no document name. The added job must take
            // its name and metadata from the first half and its data from this one.
            raw.Identifier = meta.Identifier;
            raw.DocumentName = null;
            Wait<JobUploadedEventArgs>(h => manager.JobUploaded += h, () => manager.AddJobWithRawData(raw));

            var job = Assert.Single(added);
            Assert.Equal(("Secret report.docx", "{\"PDL\":\"PCL\"}", "raw bytes"), (job.DocumentName, job.MetaData, ReadData(job)));
        }

        /// <summary>Releases a PCL job with the given PJL line and finishing to CUPS; returns the data CUPS spooled.</summary>
        string ReleasePclToCups(string pjl, FinishingOptions finishing)
        {
            var manager = CreateManager();
            var marker = Guid.NewGuid().ToString();
            // PJL header, then PCL starting with a reset (ESC E), the marker, a form feed and
            // another reset, closed by UEL. The marker identifies this job's spool file among any
            // others in /var/spool/cups.
            var job = NewJob(Uel + pjl + "\r\n@PJL ENTER LANGUAGE=PCL\r\n\x1B" + "E" + marker + "\f\x1B" + "E" + Uel, "PCL");
            // The job is placed in the manager's store through BackupJob, so the release request
            // can refer to it by id.
            manager.BackupJob(job);

            var request = new JobReleaseRequest.Job
            {
                JobId = job.Identifier,
                Options = new JobOptions { Finishing = finishing }
            };
            var e = Wait<JobReleaseResultEventArgs>(h => manager.JobReleased += h,
                () => manager.ReleaseJob(Guid.NewGuid(), request, CupsQueue, true));

            // If the release reports an error, its developer message becomes the assertion
            // message.
            Assert.False(e.HasError, e.LocalizedReleaseError?.DeveloperMessage);
            // Reads every CUPS data file. Single throws unless exactly one of them contains the
            // marker.
            return Directory.GetFiles("/var/spool/cups", "d*")
                .Select(f => Encoding.Latin1.GetString(File.ReadAllBytes(f)))
                .Single(d => d.Contains(marker));
        }

        [Fact]
        public void PclJobIsReleasedToCupsWithRequestedCopies()
        {
            // The PJL quantity must be rewritten to the 3 requested copies, with no QTY=1 left
            // anywhere.
            var received = ReleasePclToCups("@PJL SET QTY=1", new FinishingOptions { Copies = 3 });
            Assert.Contains("@PJL SET QTY=3", received);
            Assert.DoesNotContain("QTY=1", received);
        }

        [Fact]
        public void PclJobIsReleasedToCupsWithRequestedDuplexModeOnly()
        {
            // A long-edge duplex request turns DUPLEX=OFF in the header into DUPLEX=ON.
            var received = ReleasePclToCups("@PJL SET DUPLEX=OFF", new FinishingOptions { DuplexMode = DuplexMode.LongEdge });
            Assert.Contains("@PJL SET DUPLEX=ON", received);
        }

        [Fact]
        public void ReleaseToMissingPrinterRaisesJobFailed()
        {
            var manager = CreateManager();
            var job = NewJob("data");
            manager.BackupJob(job);

            JobReleaseResultEventArgs released = null;
            JobFailedEventArgs failed = null;
            manager.JobReleased += (s, e) => released = e;
            manager.JobFailed += (s, e) => failed = e;
            // The request targets a queue CUPS does not have, so sending the job must fail.
            var request = new JobReleaseRequest(Guid.NewGuid(), new[] { new JobReleaseRequest.Job { JobId = job.Identifier } },
                new Printer { Address = "ipp://127.0.0.1:631/printers/NoSuchPrinter" });
            var ended = Wait<JobBatchReleaseEndedEventArgs>(h => manager.JobBatchReleaseEnded += h, () => manager.ReleaseJobs(request, true));

            Assert.Equal(job.Identifier, failed.Job.Identifier);
            Assert.True(released.HasError);
            // One job requested and none released; the job remains in the local store afterwards.
            Assert.Equal((1, 0), (ended.JobsRequested, ended.JobsReleased));
            Assert.Equal(1, manager.GetLocalStoreJobCount());
        }

        [Fact]
        public void QueryPrinterAttributesReadsCupsQueue()
        {
            // Queries the CUPS queue directly, with no manager; Info is expected to hold the queue
            // name.
            var attributes = new IppJobReleaser(CupsQueue).QueryPrinterAttributes();

            Assert.Equal("TestPrinter", attributes.Info);
            Assert.Contains("application/octet-stream", attributes.DocumentSupportedFormats);
        }
    }
}
