using System;

namespace ElteLix.SecurePullPrint.Service.WebHostSlim
{
    /// <summary>
    /// Validate GetJob web service call to ensure not spoofed by unauthorized person.
    /// </summary>
    public class RemoteUserValidator : IRemoteUserValidator
    {
        /// <summary>
        /// Gets the pass token.
        /// </summary>
        /// <returns>The token passed.</returns>
        public string GetPassedToken()
        {
            // Returns null when there is no current operation context.
            return WebServiceHostSlim.OperationContext.Current?.Headers["Token"];
        }

        /// <summary>
        /// Validates that the calling remote user is the user being impersonated.
        /// </summary>
        /// <param name="username">The username being impersonated.</param>
        /// <param name="domain">The domain of the username being impersonated.</param>
        public void Validate(string username, string domain)
        {
            // Check username, domain
            var principal = WebServiceHostSlim.OperationContext.Current?.RemoteUser as SppSessionPrincipal;
            // Callers without a session principal are refused before any name comparison.
            if (principal == null)
                throw new UnauthorizedAccessException($"Remote caller not authenticated.");
            // Names and domains are compared case-insensitively; any mismatch throws instead of
            // returning false.
            if (string.Compare(username, principal.Username, StringComparison.OrdinalIgnoreCase) != 0)
                throw new UnauthorizedAccessException($"username '{username}' does not match the current session.");
            if (string.Compare(domain, principal.Domain, StringComparison.OrdinalIgnoreCase) != 0)
                throw new UnauthorizedAccessException($"domain '{domain}' does not match the current session.");
        }
    }
}
