/*
 * Runs a single test print on a background thread. The request data is rendered either to raw
 * bytes, which become an in-memory job added to the job manager, or straight to the installed
 * secure print queue. JobAdded releases any job whose document name starts with this instance's
 * generated name to the requested printer. JobReleased, matched by the release id, records the
 * outcome and wakes the waiting thread, which gives up after five minutes.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager;
using ElteLix.SecurePullPrint.JobManager.JobStore;
using System;
using System.Threading;
using JobReleaseRequest = ElteLix.SecurePullPrint.JobManager.JobReleaseRequest;

namespace ElteLix.SecurePullPrint.Service.PushPrint
{
    internal class PushPrint
    {
        /// <summary>
        /// Null means success. It is set from the release error, or from any exception caught in
        /// PrintThreadProc with an "Error: " prefix.
        /// </summary>
        public string ErrorMessage { get; private set; }

        private readonly string DocumentName;
        private readonly Guid ReleaseGuid;
        private ManualResetEventSlim jobPrintedEvent = new ManualResetEventSlim();

        public IJobManager JobManager { get; }
        public PushPrintRequest PushPrintRequest { get; }

        public PushPrint(IJobManager jobManager, PushPrintRequest pushPrintRequest)
        {
            JobManager = jobManager;
            PushPrintRequest = pushPrintRequest;
            // The tick count suffix ties the name to this instance, so JobAdded only releases jobs
            // whose name starts with it.
            DocumentName = Constants.DocumentNameExcludedFromReporting + Environment.TickCount;
            ReleaseGuid = Guid.NewGuid();
        }

        public bool IsTemplateAvailable
        {
            get
            {
                // Only Job-type templates are checked with the renderer; any other template print
                // type counts as available.
                return PushPrintRequest.Data.TemplatePrintType != TemplatePrintType.Job
                    || ServiceLocator.Renderer.TemplateExists(PushPrintRequest.Data.Template);
            }
        }

        public void Print(bool waitToFinish = false)
        {
            var thread = new Thread(PrintThreadProc);
            // Apartment state must be set before Start, and STA is applied only on Windows.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();

            // Without waiting, Print returns at once. Even when waiting, the join gives up after
            // one hour, so ErrorMessage reflects the outcome only once the thread has ended.
            if (waitToFinish) thread.Join(TimeSpan.FromHours(1));
        }

        private void PrintThreadProc(object state)
        {
            try
            {
                // subscribe to events to be able to know if the SPP Driver (or other driver) could inject the
                // data or there was an error
                JobManager.JobAdded += JobManager_JobAdded;
                JobManager.JobReleased += JobManager_JobReleased;

                // prepare the print data
                byte[] bytes = ServiceLocator.Renderer.RenderToRaw(PushPrintRequest.Data);
                // A null result means the renderer produced no raw data, so the job has to come
                // through the secure print queue instead.
                if (bytes != null) // Renderer has render the document to raw bytes
                {
                    // create a job with the rendered data
                    Logger.Log($"[PushPrint.PrintThreadProc] Renderer returned raw print data (length:{bytes.Length}).");
                    AddDirectJob(bytes);
                }
                else // Renderer will render to print from an SPP Printer
                {
                    var sppQueue = ServiceLocator.Printers.GetInstalledSecurePrintQueueInfo();
                    string sppQueueName = sppQueue?.Name;
                    // With no secure queue installed, this throw is caught below and becomes
                    // ErrorMessage.
                    if (string.IsNullOrEmpty(sppQueueName))
                        throw new InvalidOperationException("Secure Printer not found");

                    Logger.Log("[PushPrint.PrintThreadProc] Get renderer to print to the '" + sppQueueName + "'");
                    // DocumentName is passed so that the resulting job can match the prefix test
                    // in JobManager_JobAdded.
                    ServiceLocator.Renderer.PrintToSppQueue(sppQueueName, PushPrintRequest.Data, DocumentName);
                }

                // wait until job released by driver to printer
                if (!jobPrintedEvent.Wait(TimeSpan.FromSeconds(300)))
                {
                    // Only JobManager_JobReleased sets the event; 300 seconds is the five minutes
                    // quoted here.
                    string message = "Test print did not finished in 5 minutes. Ticket=" + PushPrintRequest.Ticket;
                    Logger.Log("[PushPrint.PrintThreadProc] {0}", message);
                    throw new TimeoutException(message);
                }
                Logger.Log("[PushPrint.PrintThreadProc] Test print finished: " + PushPrintRequest.Ticket);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Error: " + ex.Message;
            }
            finally
            {
                // unsubscribe from job manager events
                JobManager.JobAdded -= JobManager_JobAdded;
                JobManager.JobReleased -= JobManager_JobReleased;

                // Nulling the field before disposing lets a late JobReleased call skip the event
                // through its null check instead of setting a disposed one.
                Interlocked.Exchange(ref jobPrintedEvent, null)?.Dispose();
            }

            if (ErrorMessage != null)
                Logger.Log("[PushPrint.PrintThreadProc] Test print '{0}' failed: {1}", PushPrintRequest.Ticket, ErrorMessage);
        }

        private void JobManager_JobAdded(object sender, JobAddedEventArgs e)
        {
            Job job = e.Job;
            if ((job.DocumentName ?? "").StartsWith(DocumentName, StringComparison.OrdinalIgnoreCase))
            {
                // release the test job
                JobManager.ReleaseJob(
                    ReleaseGuid,
                    new JobReleaseRequest.Job { JobId = job.Identifier },
                    PushPrintRequest.PrinterAddress,
                    false);
            }
        }
        private void JobManager_JobReleased(object sender, JobReleaseResultEventArgs e)
        {
            if (e.JobReleaseId == ReleaseGuid)
            {
                // A release without a localized error leaves ErrorMessage null, which marks
                // success.
                ErrorMessage = e.LocalizedReleaseError?.DeveloperMessage;
                jobPrintedEvent?.Set();

                if (e.HasError && e.Job != null)
                {
                    // Failed test jobs are deleted so they do not stay in the store.
                    JobManager.DeleteJob(e.Job.Identifier);
                }
            }
        }

        private void AddDirectJob(byte[] bytes)
        {
            Job job = new Job
            {
                Identifier = Guid.NewGuid(),
                SubmittedTime = DateTime.UtcNow,
                User = new User
                {
                    Name = "TestPrintAgent",
                    Domain = "local",
                    Id = "TestPrintAgent",
                },
                DocumentName = DocumentName,
                Contents = new Contents(),
                MetaData = "{\"comment\":\"Push print job\"}",
                JobDataProvider = new InMemoryJobDataProvider(bytes),
            };

            Logger.Log("[PushPrint.AddDirectJob] Direct job '{0}' created.", job.Identifier);
            // The job carries this instance's DocumentName, so if the manager raises JobAdded for
            // it, JobManager_JobAdded releases it to the requested printer.
            JobManager.AddJob(job);
        }

    }
}
