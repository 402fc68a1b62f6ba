/*
 * Contract that picks the current location from location configurations and the currently detected
 * local networks.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    public interface ILocationEvaluator
    {
        LocationInfo EvaluateCurrentLocation(LocationConfigurations locationConfigurations, LocalNetworkInfoProvider.LocalNetworkInfo[] currentNetworks);
    }
}
