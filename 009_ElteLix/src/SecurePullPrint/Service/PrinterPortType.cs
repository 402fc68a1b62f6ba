namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// How a queue hands its jobs to the service: through the SecureDeliveryPort backend (the TCP
    /// port), or as IPP to the local IPP server.
    /// </summary>
    public enum PrinterPortType
    {
        SecureDeliveryPort,
        LocalHostedIpp,
    }
}
