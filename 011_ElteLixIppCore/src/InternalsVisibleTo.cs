using System.Runtime.CompilerServices;

// The stand-in printer stores the jobs it receives with the core's own file job data storage.
[assembly: InternalsVisibleTo("PrinterStandIn")]
