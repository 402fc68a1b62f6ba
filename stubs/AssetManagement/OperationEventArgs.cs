// Stand-in for the maker's ElteLix.AssetManagement library: the arguments of an operation's
// completed / cancelled events (SnmpAssetDiscoveryPing).
using System;

namespace ElteLix.AssetManagement
{
    /// <summary>
    /// Names the operation an event is about.
    /// </summary>
    public class OperationEventArgs : EventArgs
    {
        internal OperationEventArgs(object operation)
        {
            Operation = operation;
        }

        public object Operation { get; private set; }
    }
}
