/*
 * Names failure kinds an IPP client can report, from communication to job completion.
 */
using System.Diagnostics.CodeAnalysis;

namespace ElteLix.IppCore.Client
{
    public enum IppClientErrorCode
    {
        /// <summary>
        /// Zero, so also the enum's default value.
        /// </summary>
        Unknown,
        CommunicationError,
        PrinterCheckFailed,
        ServerIppsNotSupported,
        ServerStopped,
        ServerBusy,
        DocumentFormatNotSupported,
        ValidateJobFailed,
        PrintJobFailed,
        TimedOutWaitForJobCompletion,
    }
}
