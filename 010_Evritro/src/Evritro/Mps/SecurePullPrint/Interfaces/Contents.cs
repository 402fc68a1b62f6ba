using System.Runtime.Serialization;

namespace Evritro.Mps.SecurePullPrint.Interfaces
{
  [DataContract]
  public class Contents
  {
    /// <summary>
    /// Comma seperated list
    /// </summary>
    [DataMember]
    public string FinishingOptions { get; set; }

    /// <summary>
    /// Null means duplex was not specified; it does not mean simplex.
    /// </summary>
    [DataMember]
    public bool? Duplex { get; set; }

    /// <summary>
    /// The number of page images per sheet used when printing with n-up.
    /// </summary>
    [DataMember]
    public int? NUp { get; set; }

    /// <summary>
    /// The name of the paper size that should be used to print with.
    /// </summary>
    [DataMember]
    public string PaperSize { get; set; }

    [DataMember]
    public Counts Counts { get; set; }

    /// <summary>
    /// Used for logging; Counts is left out of this text and has its own ToString.
    /// </summary>
    public override string ToString()
    {
      return $"Duplex:'{Duplex}', NUp:'{NUp}', PaperSize:'{PaperSize}', FinishingOptions:'{FinishingOptions}'";
    }
  }
}
