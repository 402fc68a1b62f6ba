namespace ElteLix.SecurePullPrint.Service.Communication
{
    /// <summary>
    /// The print agent's web proxy provider as the service's channels take it (the print agent's
    /// WebProxyProvider implements both).
    /// </summary>
    public interface IWebProxyProvider : ElteLix.PrintAgent.Communication.IWebProxyProvider
    {
    }
}
