using System;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Lifetime events of a program that is no service: it never starts or stops as one, so the
    /// events are never raised and their handlers are not kept.
    /// </summary>
    public class ServiceLifetimeEvents : IServiceLifetimeEvents
    {
        public event EventHandler ServiceStarting { add { } remove { } }
        public event EventHandler ServiceStopping { add { } remove { } }
    }
}
