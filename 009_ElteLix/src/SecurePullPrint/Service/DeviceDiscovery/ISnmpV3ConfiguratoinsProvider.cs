/*
 * Exposes a sequence of SnmpV3Configuration entries through a single read-only property.
 */
using System.Collections.Generic;
using Evritro.Mps.SecurePullPrint.Data;

namespace ElteLix.SecurePullPrint.Service.DeviceDiscovery
{
    interface ISnmpV3ConfiguratoinsProvider
    {
        IEnumerable<SnmpV3Configuration> SnmpV3ConfigurationList { get; }
    }
}
