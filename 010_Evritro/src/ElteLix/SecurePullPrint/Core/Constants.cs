namespace ElteLix.SecurePullPrint.Core
{
    public class Constants
    {
        public static readonly string DocumentNameExcludedFromReporting = "Test Print [03E43F4A-FEED-FEED-FEED-50EFFE0B72BC]"; // Use 'static readonly' to prevent inlining in callers' code.
    }
}
