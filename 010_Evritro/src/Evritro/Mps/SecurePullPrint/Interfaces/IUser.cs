namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    /// <summary>
    /// A user by name and domain; NormalizedDomain is the domain as the service compares it.
    /// </summary>
    public interface IUser
    {
        string Name { get; }

        string Domain { get; }

        string NormalizedDomain { get; }
    }
}
