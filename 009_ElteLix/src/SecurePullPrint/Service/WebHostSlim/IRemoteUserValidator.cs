namespace ElteLix.SecurePullPrint.Service.WebHostSlim
{
    /// <summary>
    /// Checks that the caller of a local web service operation is the user it acts for.
    /// </summary>
    public interface IRemoteUserValidator
    {
        string GetPassedToken();

        void Validate(string username, string domain);
    }
}
