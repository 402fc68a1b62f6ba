/*
 * Start and stop events of the service, which RemoteLogTransferAction passes to
 * RemoteLogTransferor.Initiate.
 */
using System;

namespace ElteLix.PrintAgent
{
    public interface IServiceLifetimeEvents
    {
        event EventHandler ServiceStarting;
        event EventHandler ServiceStopping;
    }
}
