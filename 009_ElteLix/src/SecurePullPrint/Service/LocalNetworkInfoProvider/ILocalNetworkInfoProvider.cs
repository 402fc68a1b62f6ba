using System;

namespace ElteLix.SecurePullPrint.Service.LocalNetworkInfoProvider
{
    /// <summary>
    /// The networks this machine is connected to, and a signal when they change.
    /// </summary>
    public interface ILocalNetworkInfoProvider : IDisposable
    {
        event EventHandler NetworkChanged;

        LocalNetworkInfo[] GetLocalNetworkInfo();
    }
}
