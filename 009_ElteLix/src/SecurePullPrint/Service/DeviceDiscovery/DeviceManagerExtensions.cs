/*
 * Verifies, before a job is released, that the device at the request's printer address still
 * reports the MAC address the release request expects. The request is validated first, and the
 * check is skipped with a log entry when either the expected MAC or the one read from the device
 * is blank. Otherwise a mismatch throws a localized CheckPrinterException that carries the printer
 * address and both MAC values.
 */
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager;
using ElteLix.SecurePullPrint.Localization;
using System;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Service.DeviceDiscovery
{
    public static class DeviceManagerExtensions
    {
        public static void CheckPrinterMacAddress(this IDeviceManager deviceManager, JobReleaseRequest request)
        {
            if (request is null) throw new ArgumentNullException(nameof(request));

            var printer = request.Printer;
            // A null Printer also lands here, because printer?.Address then yields null, so
            // Printer and Address are both required.
            if (string.IsNullOrWhiteSpace(printer?.Address)) throw new ArgumentException("Printer.Address cannot be null or whitespace", nameof(request));

            // An expected MAC is optional: without one the device is never queried and the release
            // goes ahead.
            if (string.IsNullOrWhiteSpace(printer.MacAddress))
            {
                Logger.Log($"[{nameof(CheckPrinterMacAddress)}] Skipping printer MAC address check because the request doesn't include the expected value: JobReleaseId {request.JobReleaseId} PrinterAddress {printer.Address}");
                return;
            }

            Logger.Log($"[{nameof(CheckPrinterMacAddress)}] Getting printer MAC address: JobReleaseId {request.JobReleaseId} PrinterAddress {printer.Address} ExpectedPrinterMacAddress {printer.MacAddress ?? "null"}");

            // A device that cannot report its MAC (null or blank result) does not block the
            // release; the check is skipped instead.
            var currentPrinterMacAddress = deviceManager.GetMacAddress(printer, request.JobReleaseId);
            if (string.IsNullOrWhiteSpace(currentPrinterMacAddress))
            {
                Logger.Log($"[{nameof(CheckPrinterMacAddress)}] Skipping printer MAC address check because it couldn't be obtained from the printer: JobReleaseId {request.JobReleaseId} PrinterAddress {printer.Address}");
                return;
            }

            // Check the MAC address of the printer hasn't been changed by comparing it to the one provided with the job release request
            Logger.Log($"[{nameof(CheckPrinterMacAddress)}] Got printer MAC address: JobReleaseId {request.JobReleaseId} PrinterMacAddress {currentPrinterMacAddress}");

            // Compare with string.Equals to ignore case sensitivity
            if (!string.Equals(currentPrinterMacAddress, printer.MacAddress, StringComparison.OrdinalIgnoreCase))
            {
                // Reached only when both MACs are non-blank and differ after ignoring case;
                // separators still count, so "AA:BB:CC:00:11:22" against "aa-bb-cc-00-11-22" fails
                // the check.
                var values = new Dictionary<string, string>
                {
                    { "PrinterAddress", printer.Address },
                    { "ExpectedMacAddress", printer.MacAddress },
                    { "PrinterMacAddress" , currentPrinterMacAddress }
                };

                // The values map is passed to LocalizedMessages.Error together with the
                // user-facing and admin error texts to build the exception message.
                throw new CheckPrinterException(LocalizedMessages.Error(nameof(PrintScoutErrors.ReleaseJobPrinterCheckFailed),
                                                                        values,
                                                                        PrintScoutErrors.ReleaseJobPrinterCheckFailed,
                                                                        PrintScoutErrors.ReleaseJobPrinterCheckFailed_Admin,
                                                                        null));
            }
        }
    }
}
