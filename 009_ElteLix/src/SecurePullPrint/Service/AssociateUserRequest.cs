namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Data contract for SSO portthrough jobs logon request
    /// </summary>
    public class AssociateUserRequest
    {
        /// <summary>
        /// User Name
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Domain Name
        /// </summary>
        public string DomainName { get; set; }

        /// <summary>
        /// hashed user is added;
        /// </summary>
        public string UserHash { get; set; }
    }
}
