/*
 * Plain option classes for job submission: JobOptions pairs a retain flag with FinishingOptions,
 * whose nullable fields mean unset, and FinalFinishingOptions holds the same settings with
 * concrete values.
 */
using System.Collections.Generic;

namespace Evritro.Mps.SecurePullPrint.Interfaces
{
  public class JobOptions
  {
    public bool? Retain { get; set; }

    public FinishingOptions Finishing { get; set; }
  }

  public class FinishingOptions
  {
    public int? Copies { get; set; }

    public bool? Duplex { get; set; }

    public DuplexMode? DuplexMode { get; set; }

    public bool? Mono { get; set; }

    public List<string> AdvancedOptions { get; set; }
    
    public Dictionary<string, string> AdditionalOptions { get; set; }

    /// <summary>
    /// An explicit DuplexMode wins; otherwise Duplex true gives LongEdge, false gives Simplex, and
    /// both unset give null.
    /// </summary>
    public DuplexMode? GetDuplexMode() => DuplexMode ?? (Duplex.HasValue ? (Duplex.Value ? Interfaces.DuplexMode.LongEdge : Interfaces.DuplexMode.Simplex) : (DuplexMode?)null);
  }

  public class FinalFinishingOptions
  {
    public int Copies { get; set; }

    public DuplexMode Duplex { get; set; }

    public bool Mono { get; set; }

    public List<string> AdvancedOptions { get; set; }

    public Dictionary<string, string> AdditionalOptions { get; set; }
  }
}
