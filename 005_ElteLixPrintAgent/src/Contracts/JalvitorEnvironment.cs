/*
 * Describes a Jalvitor environment: print server count, product version and customer name.
 */
namespace ElteLix.PrintAgent.Contracts
{
    public class JalvitorEnvironment
    {
        public int NumberOfPrintServers { get; set; }

        public string ProductVersion { get; set; }

        public string CustomerName { get; set; }
    }
}
