/*
 * Integration tests that drive IppClient against a live CUPS queue on this machine. One test
 * checks what CheckPrinter reports. One prints a marker job and reads it back from the CUPS spool
 * directory. One submits an unknown document format and expects an IppClientException. Each test
 * builds its own client, so the tests share no state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ElteLix.IppCore;
using ElteLix.IppCore.Client;
using Xunit;

namespace SecurePullPrint.Tests.IppCore
{
    /// <summary>
    /// Talks to the CUPS queue TestPrinter (raw, device file:///dev/null, PreserveJobFiles Yes)
    /// that .ci/run sets up on this machine.
    /// </summary>
    public class IppClientCupsTests
    {
        /// <summary>
        /// All three tests depend on this queue existing on the loopback address; 631 is the
        /// standard port CUPS serves IPP on.
        /// </summary>
        const string CupsPrinter = "ipp://127.0.0.1:631/printers/TestPrinter";

        [Fact]
        public void AsksCupsForItsAttributes()
        {
            var client = new IppClient(new Uri(CupsPrinter));
            client.CheckPrinter();

            // CUPS must answer with IPP 2.0 and list the raw octet-stream format, which the other
            // two tests submit.
            Assert.Equal(new Version(2, 0), client.ProtocolVersion);
            Assert.Contains("application/octet-stream", client.DocumentFormatSupported);
        }

        [Fact]
        public void PrintsASmallJobToCups()
        {
            // A fresh Guid makes the marker unique, so the spooled file can only match this run's
            // job.
            var marker = "IppCore test job " + Guid.NewGuid();
            int? jobId = null;
            var client = new IppClient(new Uri(CupsPrinter));
            // Keeps the last job-id seen in any response. The ?? jobId fallback stops a later
            // response that has no job-id from resetting an earlier value to null.
            client.ResponseReceived += (s, e) => jobId = e.Message.GetJobAttr("job-id")?.GetValue<int>() ?? jobId;

            client.ReleaseJob(new IppClientPrintJob
            {
                JobName = "ippcore-test",
                RequestingUserName = "tester",
                DocumentFormat = "application/octet-stream",
                JobDataWriter = (stream, message) => { var b = Encoding.ASCII.GetBytes(marker); stream.Write(b, 0, b.Length); },
            }, false);

            Assert.NotNull(jobId);
            // The spool path formats the id as five digits, so job 42 reads d00042-001. The file
            // must hold exactly the marker bytes that JobDataWriter wrote.
            Assert.Equal(marker, File.ReadAllText(string.Format("/var/spool/cups/d{0:D5}-001", jobId)));
        }

        [Fact]
        public void CupsRefusingTheJobRaisesClientException()
        {
            var client = new IppClient(new Uri(CupsPrinter));
            var e = Assert.Throws<IppClientException>(() => client.ReleaseJob(new IppClientPrintJob
            {
                JobName = "refused",
                RequestingUserName = "tester",
                DocumentFormat = "application/x-no-such-format",
                JobDataWriter = (stream, message) => { },
            }, false));
            // The test passes only if the refusal carries the ValidateJobFailed code, not merely
            // if some IppClientException is thrown.
            Assert.Equal(IppClientErrorCode.ValidateJobFailed, e.ErrorCode);
        }
    }
}
