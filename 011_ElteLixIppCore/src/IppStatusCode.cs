/*
 * IPP status codes and their class constants. The high byte of a code gives its class: 0x04xx are
 * client errors and 0x05xx server errors. So one numeric comparison against 0x0400 separates
 * success from failure.
 */
namespace ElteLix.IppCore
{

    /// <summary>
    /// Backed by short so the values match the two-byte status field of an IPP reply and compare as
    /// numbers. The client treats any code at or above ClientErrorBadRequest as an error.
    /// </summary>
    public enum IppStatusCode : short
    {
        /// <summary>
        /// Codes 0x0000 to 0x0002 all count as success. The two non-zero ones report that the
        /// printer changed or found conflicting attributes but still carried out the operation.
        /// </summary>
        StatusOk = 0x0000,                         /* successful-ok */
        StatusOkIgnoredOrSubstituedAttributes = 0x0001, /* successful-ok-ignored-or-substituted-attributes */
        StatusOkConflictingAttributes = 0x0002,    /* successful-ok-conflicting-attributes */
        /// <summary>
        /// Client errors run in sequence from 0x0400 to 0x0415, with no gaps.
        /// </summary>
        ClientErrorBadRequest = 0x0400,            /* client-error-bad-request */
        ClientErrorForbidden = 0x0401,             /* client-error-forbidden */
        ClientErrorNotAuthenticated = 0x0402,      /* client-error-not-authenticated */
        ClientErrorNotAuthorized = 0x0403,         /* client-error-not-authorized */
        ClientErrorNotPossible = 0x0404,           /* client-error-not-possible */
        ClientErrorTimeout = 0x0405,               /* client-error-timeout */
        ClientErrorNotFound = 0x0406,              /* client-error-not-found */
        ClientErrorGone = 0x0407,                  /* client-error-gone */
        ClientErrorRequestEntityTooLarge = 0x0408, /* client-error-request-entity-too-large */
        ClientErrorRequestValueTooLong = 0x0409,   /* client-error-request-value-too-long */
        ClientErrorDocumentFormatNotSupported = 0x040A, /* client-error-document-format-not-supported */
        ClientErrorAttributesOrValuesNotSupported = 0x040B, /* client-error-attributes-or-values-not-supported */
        ClientErrorUriSchemeNotSupported = 0x040C, /* client-error-uri-scheme-not-supported */
        ClientErrorCharsetNotSupported = 0x040D,   /* client-error-charset-not-supported */
        ClientErrorConflictingAttributes = 0x040E, /* client-error-conflicting-attributes */
        ClientErrorCompressionNotSupported = 0x040F, /* client-error-compression-not-supported */
        ClientErrorCompressionError = 0x0410,      /* client-error-compression-error */
        ClientErrorDocumentFormatError = 0x0411,   /* client-error-document-format-error */
        ClientErrorDocumentAccessError = 0x0412,   /* client-error-document-access-error */
        ClientErrorAttributesNotSettable = 0x0413, /* client-error-attributes-not-settable */
        ClientErrorIgnoredAllSubscriptions = 0x0414, /* client-error-ignored-all-subscriptions */
        ClientErrorTooManySubscriptions = 0x0415,  /* client-error-too-many-subscriptions */
        /// <summary>
        /// Server errors run from 0x0500 to 0x050C. Every one of them is also at or above 0x0400,
        /// so the client's error check catches them too.
        /// </summary>
        ServerErrorInternalError = 0x0500,         /* server-error-internal-error */
        ServerErrorOperationNotSupported = 0x0501, /* server-error-operation-not-supported */
        ServerErrorServiceUnavailable = 0x0502,    /* server-error-service-unavailable */
        /// <summary>
        /// The client's printer check falls back from version 2.0 to 1.1 only on this code.
        /// </summary>
        ServerErrorVersionNotSupported = 0x0503,   /* server-error-version-not-supported */
        ServerErrorDeviceError = 0x0504,           /* server-error-device-error */
        ServerErrorTemporaryError = 0x0505,        /* server-error-temporary-error */
        ServerErrorNotAcceptingJobs = 0x0506,      /* server-error-not-accepting-jobs */
        /// <summary>
        /// The client maps this code to its own busy error before it checks the general error
        /// range.
        /// </summary>
        ServerErrorBusy = 0x0507,                  /* server-error-busy */
        ServerErrorJobCanceled = 0x0508,           /* server-error-job-canceled */
        ServerErrorMultipleDocumentJobsNotSupported = 0x0509, /* server-error-multiple-document-jobs-not-supported */
        ServerErrorPrinterIsDeactivated = 0x050A,  /* server-error-printer-is-deactivated */
        ServerErrorTooManyJobs = 0x050B,           /* server-error-too-many-jobs */
        ServerErrorTooManyDocuments = 0x050C,      /* server-error-too-many-documents */
    }

    /// <summary>
    /// Class bases matching the high byte of a status code. For example, 0x0507 masked with 0xFF00
    /// gives 0x0500, which is ErrorServer. No status code above falls in the informational or
    /// redirection classes.
    /// </summary>
    public static class IppStatusCodeCategory
    {
        public const short ErrorSuccessful = 0x0000;
        public const short ErrorInfomational = 0x0100;
        public const short ErrorRedirection = 0x0200;
        public const short ErrorClient = 0x0400;
        public const short ErrorServer = 0x0500;
    }
}
