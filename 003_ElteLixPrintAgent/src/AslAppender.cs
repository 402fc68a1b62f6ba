using System;
using System.Collections.Generic;
using Darwin;
using ElteLix.Library;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Write logging using native PC logging API syslog. The conundrum here is that the MAC's console utility can only display
    /// 3 log levels: Alert, Warning and all logs. In order to let the logs appear in Console utility we map the PHP's all other
    /// log levels (Error, Info and Debug) to Darwin's Notice level.
    /// </summary>
    [Obsolete("Could crash the application in Mac 10.12.0")]
    public sealed class AslAppender: ILogAppender
    {
        /// <summary>
        /// One SystemLog client per managed thread id. Clients are never removed until Dispose is
        /// called.
        /// </summary>
        Dictionary<int, SystemLog> clients = new Dictionary<int, SystemLog>();

        public AslAppender(string sourceName = "JobSender")
        {
            SourceName = sourceName ?? "";
        }

        public string SourceName { get; private set; }

        public string Facility
        {
            get { return MacBranding.CompanyId + ".PrintScout"; }
        }

        /// <summary>
        /// Silently drops messages after Dispose.
        /// </summary>
        public void WriteLine(LogLevel level, string message)
        {
            if (Disposed)
            {
                return;
            }

            using (var asl = new Message(Message.Kind.Message))
            {
                // Error and every level at or above it are logged as Notice. Lower levels pass
                // their enum name straight through as the level string.
                if (level >= LogLevel.Error)
                {
                    asl.Level = "Notice"; // Display in the Console.app utility.
                }
                else
                {
                    asl.Level = level.ToString();
                }

                asl.Msg = message;

                // Because the .Log method is not thread safe we need to create instances of SystemLog
                // per thread.
                var asl_client = GetClient();
                    asl_client.Log(asl);
            }
            return;
        }

        SystemLog GetClient()
        {
            int id = System.Threading.Thread.CurrentThread.ManagedThreadId;
            SystemLog asl = null;
            lock (clients)
            {
                if (!clients.TryGetValue(id, out asl))
                {
                    asl = new SystemLog(SourceName, Facility);
                    // A filter value of 255 accepts all priority levels.
                    int filter = 255;
                    asl.SetFilter(filter);
                    clients[id] = asl;
                }
            }
            return asl;
        }

        public bool Disposed { get; private set; }

        /// <summary>
        /// Dispose does not take the clients lock, so a concurrent GetClient can race with it.
        /// </summary>
        public void Dispose()
        {
            Disposed = true;
            foreach (var entry in clients.Values) {
                entry.Dispose ();
            }
            clients.Clear();
        }
    }
}
