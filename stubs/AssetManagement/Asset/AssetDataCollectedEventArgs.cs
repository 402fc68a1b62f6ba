// Stand-in for the maker's ElteLix.AssetManagement library: the arguments of the event raised
// for each asset whose data was collected.
using System;

namespace ElteLix.AssetManagement.Asset
{
    public class AssetDataCollectedEventArgs : EventArgs
    {
        internal AssetDataCollectedEventArgs(IAssetData assetData)
        {
            AssetData = assetData;
        }

        public IAssetData AssetData { get; private set; }
    }
}
