namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// ExpiresInSeconds of 0 means the code does not expire, so callers must not treat 0 as already
    /// expired.
    /// </summary>
    public class MobileRegistrationCodeResponse
    {
        /// <summary>
        /// MobileRegistrationCode
        /// </summary>
        public string MobileRegistrationCode { get; set; }

        /// <summary>
        /// Seconds after which MobileRegistrationCode expire (0 if doesn't expire)
        /// </summary>
        public int ExpiresInSeconds { get; set; }
    }
}
