// Stand-in for the maker's ElteLix.AssetManagement library: SNMPv3 credentials.
namespace ElteLix.AssetManagement.Library.Snmp
{
    public class V3SnmpProtocolConfiguration
    {
        public V3SnmpProtocolConfiguration(string name, string contextName, string username, string authenticationProtocol,
            string authenticationPassword, string privacyProtocol, string privacyPassword)
        {
            Name = name;
            ContextName = contextName;
            Username = username;
            AuthenticationProtocol = authenticationProtocol;
            AuthenticationPassword = authenticationPassword;
            PrivacyProtocol = privacyProtocol;
            PrivacyPassword = privacyPassword;
        }

        public string Name { get; private set; }

        public string ContextName { get; private set; }

        public string Username { get; private set; }

        public string AuthenticationProtocol { get; private set; }

        public string AuthenticationPassword { get; private set; }

        public string PrivacyProtocol { get; private set; }

        public string PrivacyPassword { get; private set; }
    }
}
