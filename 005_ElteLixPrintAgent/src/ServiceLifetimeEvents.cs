using System;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Lifetime events of a program that is no service: it never starts or stops as one, so the
    /// events are raised only when the program says so.
    /// </summary>
    public class ServiceLifetimeEvents : IServiceLifetimeEvents
    {
        public event EventHandler ServiceStarting;
        public event EventHandler ServiceStopping;

        public void OnServiceStarting()
        {
            ServiceStarting?.Invoke(this, EventArgs.Empty);
        }

        public void OnServiceStopping()
        {
            ServiceStopping?.Invoke(this, EventArgs.Empty);
        }
    }
}
