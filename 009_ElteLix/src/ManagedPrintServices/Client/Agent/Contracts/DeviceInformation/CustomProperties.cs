/*
 * List of CustomProperty items that serializes as a data-contract collection with each element
 * named CustomProperty.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation
{
    [CollectionDataContract(ItemName = "CustomProperty")]
    public class CustomProperties : List<CustomProperty>
    {
    }
}
