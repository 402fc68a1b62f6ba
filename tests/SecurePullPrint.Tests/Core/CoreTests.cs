/*
 * Checks the core library in isolation. It covers Logger's file and console output and its
 * one-time setup, the JSON mapping of customer settings with flag parsing and the derived
 * AuthenticationType, how unknown enum text is handled, telemetry event filtering and metrics, and
 * UTC round-trip date formatting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ElteLix.SecurePullPrint.Core;
using Evritro.Mps.SecurePullPrint.Interfaces;
using Newtonsoft.Json;
using Xunit;

namespace SecurePullPrint.Tests.Core
{
    public class CoreTests
    {
        [Fact]
        public void LoggerWritesToFileFolderAndToAddedConsoleLogger()
        {
            // A GUID in the folder name keeps runs from reading each other's logs.
            var folder = Path.Combine(Path.GetTempPath(), "spp-core-" + Guid.NewGuid());
            // With includeVerbose false, the LogVerbose line later must not appear in the file.
            Logger.InitializeDefaultLogging("CoreTest", folder, includeVerbose: false);
            var console = new StringWriter();
            var consoleLogger = new ConsoleLogger("CoreConsole");
            var oldOut = Console.Out;
            // Console.Out is swapped so the ConsoleLogger's output is captured; the finally block
            // removes the logger and restores Console.Out even if logging throws, because Logger
            // is static.
            Console.SetOut(console);
            try
            {
                Logger.AddLogger(consoleLogger);
                Logger.Log("[CoreTests] hello {0}", 42);
                Logger.LogVerbose("[CoreTests] hidden");
                Logger.LogError(new InvalidOperationException("boom"), "[CoreTests] failed");
            }
            finally
            {
                Logger.RemoveLogger(consoleLogger);
                Console.SetOut(oldOut);
            }

            string text;
            // Logger may still hold the file open for writing, so the file is opened with
            // FileShare.ReadWrite.
            using (var s = new FileStream(Path.Combine(folder, "CoreTest.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                text = new StreamReader(s).ReadToEnd();
            // Info lines carry " i " and error lines " e " before the logger name, and lines end
            // in \r\n.
            Assert.Contains(" i CoreTest] [CoreTests] hello 42\r\n", text);
            Assert.Contains(" e CoreTest] [CoreTests] failed", text);
            Assert.Contains("boom", text);
            Assert.DoesNotContain("hidden", text);
            Assert.Contains(" i CoreConsole] [CoreTests] hello 42", console.ToString());
            // A second InitializeDefaultLogging call throws once default logging is set up.
            Assert.Throws<InvalidOperationException>(() => Logger.InitializeDefaultLogging("Again", folder, false));
        }

        /// <summary>
        /// ReleaseTypes arrives as a comma-separated string of flag names.
        /// </summary>
        const string CloudSettings = @"{""UserPortalUrl"":""https://portal.example"",""FeatureFlags"":{""A"":""1""},
            ""SecureReleaseSettings"":{""ReleaseTypes"":""Mobile, Card"",""ReleaseOptions"":""ReleaseAll"",""PinCodeEnabled"":true,
            ""JobStorageLocations"":""CloudMandatory"",""JobReleasePulseIntervalSeconds"":30,""AuthenticationProvider"":""Internal"",
            ""EmailAuthenticationEnabled"":true,""StrictIppsDelivery"":true}}";

        [Fact]
        public void CustomerSettingsFromCloudJson()
        {
            var settings = JsonConvert.DeserializeObject<CustomerSettings>(CloudSettings);
            var sr = settings.SecureReleaseSettings;
            Assert.Equal("https://portal.example", settings.UserPortalUrl);
            Assert.Equal(ReleaseType.Mobile | ReleaseType.Card, sr.ReleaseTypes);
            Assert.Equal(ReleaseOptions.ReleaseAll, sr.ReleaseOptions);
            Assert.Equal(JobStorageLocations.CloudMandatory, sr.JobStorageLocations);
            Assert.True(sr.PinCodeEnabled && sr.StrictIppsDelivery);
            Assert.Equal(30, sr.JobReleasePulseIntervalSeconds);
            // The Internal provider with email authentication enabled gives Email.
            Assert.Equal(AuthenticationType.Email, sr.AuthenticationType);

            // The cache keeps what it was sent: a serialize/deserialize round trip.
            var again = JsonConvert.DeserializeObject<CustomerSettings>(JsonConvert.SerializeObject(settings));
            Assert.Equal(JobStorageLocations.CloudMandatory, again.SecureReleaseSettings.JobStorageLocations);
        }

        [Theory]
        [InlineData("Internal", false, AuthenticationType.ActiveDirectory)]
        [InlineData("OpenIdCustom", false, AuthenticationType.OpenId)]
        [InlineData("Sso", true, AuthenticationType.Unknown)]
        public void AuthenticationTypeFollowsProvider(string provider, bool email, AuthenticationType expected)
        {
            // For the Sso case this builds
            // {"AuthenticationProvider":"Sso","EmailAuthenticationEnabled":true}; bool.ToString
            // returns "True", so the text is lowercased for JSON.
            var json = $"{{\"AuthenticationProvider\":\"{provider}\",\"EmailAuthenticationEnabled\":{email.ToString().ToLowerInvariant()}}}";
            Assert.Equal(expected, JsonConvert.DeserializeObject<SecureReleaseSettings>(json).AuthenticationType);
        }

        [Fact]
        public void UnknownReleaseTypesToleratedOtherEnumsThrow()
        {
            // Deserializing succeeds; the enum text is only checked when a property is read.
            var sr = JsonConvert.DeserializeObject<SecureReleaseSettings>(@"{""ReleaseTypes"":""Teleport"",""ReleaseOptions"":""Teleport""}");
            // An unknown release type reads as None.
            Assert.Equal(ReleaseType.None, sr.ReleaseTypes);
            Assert.Throws<InvalidOperationException>(() => sr.ReleaseOptions);
            // JobStorageLocations throws even though the JSON does not set it at all.
            Assert.Throws<InvalidOperationException>(() => sr.JobStorageLocations);
        }

        [Fact]
        public void TelemetryEventReachesSubscriberOfDefault()
        {
            var seen = new List<TelemetryEvent>();
            EventHandler<TelemetryEventArgs> handler = (s, e) => seen.Add(e.Event);
            Telemetry.Default.EventReported += handler;
            try
            {
                // Only the IPP report raises an event: two reports are made, and Assert.Single
                // below expects one event.
                Telemetry.Default.ReportSecureDirectPrint(DirectPrinterQueueType.Ipp, 5);
                Telemetry.Default.ReportSecureDirectPrint(DirectPrinterQueueType.SpoolWin, 7);
            }
            finally
            {
                // Telemetry.Default is shared, so the handler is removed even when reporting
                // throws.
                Telemetry.Default.EventReported -= handler;
            }

            var te = Assert.Single(seen);
            Assert.Equal(TelemetryEvent.PrintScoutPrintEventName, te.EventName);
            // The 5 pages of the IPP report are counted under both the total key and the IPP key.
            Assert.Equal(5L, te.MetricData["All.Pages Submitted"]);
            Assert.Equal(5L, te.MetricData["All.Direct Print.Managed.IPP.Pages Submitted"]);
            Assert.Equal(1L, te.MetricData["All.Direct Print.Documents Submitted"]);
        }

        [Fact]
        public void RoundTripKeepsUtc()
        {
            // A leap-day time with 1234567 extra ticks checks that all seven fractional digits
            // survive the round trip.
            var utc = new DateTime(2024, 2, 29, 23, 59, 58, DateTimeKind.Utc).AddTicks(1234567);
            var back = utc.RoundTripToString().RoundTripToDateTime();
            Assert.Equal(DateTimeKind.Utc, back.Kind);
            Assert.Equal(utc.Ticks, back.Ticks);
            // A null string parses as DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, ((string)null).RoundTripToDateTime());

            // Job's JSON round trip also keeps the ticks and the Utc kind.
            var job = JsonConvert.DeserializeObject<Job>(JsonConvert.SerializeObject(new Job { SubmittedTime = utc }));
            Assert.Equal(utc, job.SubmittedTime);
            Assert.Equal(DateTimeKind.Utc, job.SubmittedTime.Kind);
        }
    }
}
