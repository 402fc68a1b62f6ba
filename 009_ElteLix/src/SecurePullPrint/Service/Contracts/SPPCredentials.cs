/*
 * Carries a username together with a hash of that user's credentials.
 */
namespace ElteLix.SecurePullPrint.Service.Contracts
{
    public class SppCredentials
    {
        public string Username { get; set; }

        public string CredentialsHash { get; set; }
    }
}
