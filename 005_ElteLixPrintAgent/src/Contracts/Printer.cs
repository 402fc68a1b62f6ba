/*
 * The printer a job went to; JobParser fills name, driver and destination from the printer XML.
 */
namespace ElteLix.PrintAgent.Contracts
{
    public class Printer
    {
        public string Name { get; set; }

        public string Driver { get; set; }

        public Destination Destination { get; set; }
    }
}
