// Stand-in for the print cloud: answers the cloud-health route from what the test set.
namespace SecurePullPrint.Stubs.Cloud
{
    public class CloudHealth : ICloudHealthStandIn
    {
        /// <summary>
        /// What the cloud tells clients: use the secure-print failover path. A fresh cloud says no.
        /// </summary>
        public bool UseSecurePrintFailover { get; set; }

        public bool GetUseSecurePrintFailover(string customerId) => UseSecurePrintFailover;
    }
}
