using System.Runtime.Serialization;

namespace Evritro.Mps.SecurePullPrint.Interfaces
{
  [DataContract]
  public class Counts
  {
    /// <summary>
    ///     The number of copies the job is to be printed with.
    /// </summary>
    [DataMember]
    public int? Copies { get; set; }

    /// <summary>
    ///     The number of pages in the job.
    /// </summary>
    [DataMember]
    public int? Pages { get; set; }

    /// <summary>
    ///     The number of monochrome pages that the job has. If this is not known it should be zero.
    /// </summary>
    [DataMember]
    public int? PagesBW { get; set; }

    /// <summary>
    ///     The number of colour pages that the job has. If this is not known it should be zero.
    /// </summary>
    [DataMember]
    public int? PagesColor { get; set; }

    /// <summary>
    ///     The number of sheets the job uses when folded and stapled.
    /// </summary>
    [DataMember]
    public int? Sheets { get; set; }

    /// <summary>
    /// A null count renders as empty quotes, so a missing value can be told apart from zero.
    /// </summary>
    public override string ToString()
    {
      return $"Copies:'{Copies}', Pages:'{Pages}', PagesBW:'{PagesBW}', PagesColor:'{PagesColor}', Sheets:'{Sheets}'";
    }
  }
}
