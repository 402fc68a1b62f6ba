/*
 * Pairs location configurations with the time they were updated.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    public class LocationConfigurations : IDateUpdated
    {
        public string DateUpdated { get; set; }

        public LocationConfiguration[] Configurations { get; set; }
    }
}
