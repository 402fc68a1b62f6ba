// Stand-in for the maker's ElteLix.AssetManagement library: the arguments of an operation's
// progress event (SnmpAssetDiscoveryPing): step Current of Total.
namespace ElteLix.AssetManagement
{
    public class OperationProgressEventArgs : OperationEventArgs
    {
        internal OperationProgressEventArgs(object operation, int current, int total)
            : base(operation)
        {
            Current = current;
            Total = total;
        }

        public int Current { get; private set; }

        public int Total { get; private set; }
    }
}
