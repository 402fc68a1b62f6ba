namespace ElteLix.SecurePullPrint.Core.Common
{
    /// <summary>
    /// What the service keeps about a user (saved as JSON). LastUpdatedUtcTime is in the sortable
    /// "s" format.
    /// </summary>
    public class UserInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Domain { get; set; }

        public string Email { get; set; }

        public string RefreshToken { get; set; }

        public AuthenticationType AuthenticationType { get; set; }

        public bool HasPin { get; set; }

        public string LastUpdatedUtcTime { get; set; }
    }
}
