/*
 * Holds print finishing settings twice: once as nullable copies, duplex and mono values, and once
 * as definite values where duplex becomes a three-way mode.
 */
namespace ElteLix.SecurePullPrint.JobManager
{
    public class FinishingOptions
    {
        public int? Copies { get; set; }
        public bool? Duplex { get; set; }
        public bool? Mono { get; set; }
    }

    public class FinalFinishingOptions
    {
        public int Copies { get; set; }
        public DuplexMode Duplex { get; set; }
        public bool Mono { get; set; }
    }

    public enum DuplexMode
    {
        Simplex,
        LongEdge,
        ShortEdge
    }
}
