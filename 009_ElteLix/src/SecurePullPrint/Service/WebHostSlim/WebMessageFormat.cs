namespace ElteLix.SecurePullPrint.Service.WebHostSlim {
    /// <summary>
    /// Body format named on a WebInvokeAttribute; the host and the channels only speak JSON.
    /// </summary>
    public enum WebMessageFormat {
        Xml,
        Json
    }
}
