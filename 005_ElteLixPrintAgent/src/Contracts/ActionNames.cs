/*
 * Names matched against a report's action name; each shown action returns one as its Name.
 */
namespace ElteLix.PrintAgent.Contracts
{
    public static class ActionNames
    {
        public const string Uninstall = "Uninstall";
        public const string RemoteLogTransfer = "RemoteLogTransfer";
    }
}
