// Stand-in for a network printer that a release from the cloud is sent to by its address: the IPP
// core's own IppServer answers as the printer at the address given, and FileDumpJobReleaser writes
// each job it receives to the folder given.
using System;
using System.Threading;
using ElteLix.IppCore;
using ElteLix.IppCore.Server;

namespace SecurePullPrint.Stubs.Printer
{
    public static class Program
    {
        /// <summary>
        /// PrinterStandIn folder address (e.g. http://127.0.0.2:631/ipp/print/) — serves until Enter
        /// (or end of input, then until killed).
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("PrinterStandIn folder address");
                return 1;
            }

            using (var server = new IppServer("Stand-in Printer", args[1]))
            {
                server.Printer.JobDataStorageFactory = new FileJobDataStorageFactory();
                server.Printer.JobReleaser = new FileDumpJobReleaser(args[0]);
                server.Start();
                Console.WriteLine("Printer " + server.UriPrefix + " writes its jobs to " + args[0]);
                if (Console.ReadLine() == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }

            return 0;
        }
    }
}
