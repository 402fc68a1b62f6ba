namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    /// <summary>
    /// A cloud answer stamped with the server's last change, sent back to ask only for newer data.
    /// </summary>
    public interface IDateUpdated
    {
        string DateUpdated { get; set; }
    }
}
