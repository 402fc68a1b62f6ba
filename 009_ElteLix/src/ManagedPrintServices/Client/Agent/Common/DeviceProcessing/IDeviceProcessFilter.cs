/*
 * Contract for a filter that decides per device whether to accept it, with hooks marking a
 * collection's start and end, and a reset.
 */
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.DeviceProcessing
{
	public interface IDeviceProcessFilter
	{
		bool AcceptDevice(Device device);
		void CollectionCompleted();
		void CollectionStarted();
		void Reset();
	}
}
