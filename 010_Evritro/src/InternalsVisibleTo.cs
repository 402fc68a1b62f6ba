using System.Runtime.CompilerServices;

// The Assembly*Attribute classes are internal; the service library applies and reads them.
[assembly: InternalsVisibleTo("ElteLix.SecurePullPrint.Service")]
