using System.Runtime.CompilerServices;

// The programs and the tests use internal classes of this library.
[assembly: InternalsVisibleTo("SpoolerServiceMac")]
[assembly: InternalsVisibleTo("JobSender")]
[assembly: InternalsVisibleTo("SecurePullPrint.Tests")]
