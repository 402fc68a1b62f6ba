using System;

namespace ElteLix.SecurePullPrint.Service.Utils {
    /// <summary>
    /// Remembers the last token that passed validation for a while, so the validation call is not
    /// repeated for every request carrying the same token.
    /// </summary>
    internal class CachedTokenValidator {
        readonly TimeSpan _cacheExpireSpan;
        string _validatedToken;
        DateTime _lastValidationTime = DateTime.MinValue;

        public CachedTokenValidator(int cacheExpireInSeconds = 10) {
            _cacheExpireSpan = TimeSpan.FromSeconds(cacheExpireInSeconds);
        }

        public void Validate(string token, Action validate) {
            if (token == _validatedToken && (DateTime.Now - _lastValidationTime) < _cacheExpireSpan) {
                return;
            }

            // A throwing validation leaves the cache unchanged.
            validate();
            _validatedToken = token;
            _lastValidationTime = DateTime.Now;
        }
    }
}
