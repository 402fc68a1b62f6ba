/*
 * Reasons a job is in its current state, numbered in sequence from None = 0x0000 to
 * DocumentUnprintableError = 0x001E. So default(JobStateReasonsKeyword) is None.
 */
namespace ElteLix.IppCore
{
    public enum JobStateReasonsKeyword
    {
        None = 0x0000,
        JobIncoming = 0x0001,
        JobDataInsufficient = 0x0002,
        DocumentAccessError = 0x0003,
        SubmissionInterrupted = 0x0004,
        JobOutgoing = 0x0005,
        JobHoldUntilSpecified = 0x0006,
        ResourcesAreNotReady = 0x0007,
        PrinterStoppedPartly = 0x0008,
        PrinterStopped = 0x0009,
        JobInterpreting = 0x000A,
        JobQueued = 0x000B,
        JobTransforming = 0x000C,
        JobQueuedForMarker = 0x000D,
        JobPrinting = 0x000E,
        /// <summary>
        /// The cancellation reasons 0x000F to 0x0011 tell apart a user, an operator and the device.
        /// </summary>
        JobCanceledByUser = 0x000F,
        JobCanceledByOperator = 0x0010,
        JobCanceledAtDevice = 0x0011,
        AbortedBySystem = 0x0012,
        UnsupportedCompression = 0x0013,
        CompressionError = 0x0014,
        UnsupportedDocumentFormt = 0x0015,
        DocumentFormatError = 0x0016,
        ProcessingToStopPoint = 0x0017,
        ServiceOffLine = 0x0018,
        /// <summary>
        /// The completion reasons take 0x0019 to 0x001B: success, warnings and errors.
        /// </summary>
        JobCompletedSuccessfully = 0x0019,
        JobCompletedWithWarnings = 0x001A,
        JobCompletedWithErrors = 0x001B,
        JobRestartable = 0x001C,
        QueueInDevice = 0x001D,
        DocumentUnprintableError = 0x001E,
    }
}
