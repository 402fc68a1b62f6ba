using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.IppCore;
using System;

namespace ElteLix.SecurePullPrint.Service.Driver
{
    /// <summary>
    /// Cached queue info and device capabilities per direct queue id.
    /// </summary>
    internal interface IDirectPrinterDataCache
    {
        DirectPrinter TryGetDirectPrintQueue(Guid queueId);

        IppMessage TryGetDeviceCapability(Guid queueId, Uri uri);
    }
}
