/*
 * Extension methods that map a driver record and its configurations onto the local UI models,
 * copying the identity fields and deriving the read-only and cloud flags.
 */
using System.Linq;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    public static class DriverInfoExtensions
    {
        public static DriverInfoForLocalUi ToDriverInfoForLocalUi(this DriverInfo driverInfo, bool isCloud = false)
        {
            return new DriverInfoForLocalUi
            {
                Id = driverInfo.Id,
                Name = driverInfo.Name,
                Manufacturer = driverInfo.Manufacturer,
                Version = driverInfo.Version,
                Configurations = driverInfo.Configurations?.Select(ToDriverConfigurationForLocalUi).ToArray(),
                IsCloud = isCloud
            };
        }

        public static DriverConfigurationForLocalUi ToDriverConfigurationForLocalUi(this DriverConfig driverConfig)
        {
            return new DriverConfigurationForLocalUi
            {
                Id = driverConfig.Id,
                Name = driverConfig.Name,
                Readonly = !driverConfig.IsCustomerSpecific
            };
        }
    }
}
