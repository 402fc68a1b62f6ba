/*
 * Request payload pairing an access token with a hash of a PIN.
 */
namespace ElteLix.SecurePullPrint.Service.Contracts
{
    public class SetUserPinRequest
    {
        public string AccessToken { get; set; }

        public string PinHash { get; set; }
    }
}
