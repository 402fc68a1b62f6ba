/*
 * Abstract base for device filters: each subclass decides AcceptDevice, while the collection
 * start, completion and reset hooks default to doing nothing.
 */
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.DeviceProcessing
{
    public abstract class BaseDeviceProcessFilter : IDeviceProcessFilter
    {
        public abstract bool AcceptDevice(Device device);

        protected void AssignFilteredReason(Device device, DeviceFilteredReason filteredReason)
        {
            // FilteredReason is combined as bit flags: a null value starts from zero and each call
            // ORs in one more reason, so earlier reasons stay set.
            device.FilteredReason = (device.FilteredReason ?? 0) | filteredReason;
        }

        public virtual void CollectionCompleted()
        {
        }

        public virtual void CollectionStarted()
        {
        }

        public virtual void Reset()
        {
        }
    }
}
