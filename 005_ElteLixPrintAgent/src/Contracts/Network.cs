/*
 * A destination's network address; JobParser fills either IPAddress or Hostname, not both.
 */
namespace ElteLix.PrintAgent.Contracts
{
    public class Network
    {
        public string IPAddress { get; set; }

        public string Hostname { get; set; }
    }
}
