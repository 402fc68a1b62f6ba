/*
 * The user a job is reported for; JobParser fills Name, Domain, IsLocal and FullName, and
 * ApplyOpenIdEmail can set Email.
 */
namespace ElteLix.PrintAgent.Contracts
{
    public class User
    {
        public string Name { get; set; }

        public string Domain { get; set; }

        public bool? IsLocal { get; set; }

        public string FullName { get; set; }

        public string Email { get; set; }

        public string DesktopName { get; set; }

        public string DesktopDomain { get; set; }

        public string ActiveDirectoryStructure { get; set; }
    }
}
