/*
 * Exposes a sequence of SNMPv3 configurations to device discovery.
 */
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Service.DeviceDiscovery
{
    interface ISnmpV3ConfigurationsProvider
    {
        IEnumerable<SnmpV3Configuration> SnmpV3ConfigurationList { get; }
    }
}
