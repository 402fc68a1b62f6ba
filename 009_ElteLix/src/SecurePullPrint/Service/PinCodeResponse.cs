using Newtonsoft.Json;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// The dates are plain strings and are passed on without being parsed here.
    /// </summary>
    public class PinCodeResponse
    {
        /// <summary>
        /// PinCode
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Username
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Date at which pin expires
        /// </summary>
        public string ExpiresAt { get; set; }

        /// <summary>
        /// Date after which client should show warning to let user generate new pin
        /// </summary>
        /// <remarks>
        /// This is optional - if not specified client should use user's configured
        /// <see cref="ExpiresAt"/>.
        /// </remarks>
        public string WarnAboutExpirationAfter { get; set; }
        /// <summary>
        /// Null means the value was not given, which is kept apart from an explicit false.
        /// </summary>
        public bool? SuppressNotifications { get; set; }

        /// <summary>
        /// The pin code is always masked, so this string can be written to logs; null fields appear
        /// as &lt;null&gt;.
        /// </summary>
        public override string ToString()
        {
            var code = Code != null ? "*******" : "<null>";
            return @"PinCodeResponse = {
    Username: """ + (Username ?? "<null>") + @""",
    ExpiresAt: """ + (ExpiresAt ?? "<null>") + @""",
    Code: """ + code + @""",
    WarnAboutExpirationAfter: """ + (WarnAboutExpirationAfter ?? "<null>") + @""",
    SuppressNotifications: """ + (SuppressNotifications?.ToString() ?? "<null>") + @"""
}";
        }
    }
}
