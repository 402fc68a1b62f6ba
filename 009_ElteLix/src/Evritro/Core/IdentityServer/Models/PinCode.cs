using System;

namespace Evritro.Core.IdentityServer.Models
{
    public class PinCodeResponse
    {
        public string Username { get; set; }

        /// <summary>
        /// Marked obsolete, so every use of this property raises a compiler warning.
        /// </summary>
        [Obsolete("Deprecated in PassCode V2")]
        public string EncryptedPinCode { get; set; }

        public string PinCode { get; set; }
    }
    public class CreatePinCodeRequest
    {
        /// <summary>
        /// The key to be encrypted for transport. create client site public/private key pair.
        /// </summary>
        public string Key { get; set; }
    }
}
