/*
 * Names the application a job is reported under; JobParser creates one only for a non-empty name.
 */
namespace ElteLix.PrintAgent.Contracts
{
    public class Application
    {
        public string Name { get; set; }
    }
}
