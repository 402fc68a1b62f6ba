using System;
using System.Collections.Generic;
using System.Threading;
using ElteLix.Library;
using Darwin;

namespace ElteLix.PrintAgent
{
	/// <summary >
	/// The standard logger forwards categorized "Warn", "Fail", "Info" messages, to be saved to the system log.
	/// ASL is the Apple System Logger class within Darwin.Assemblies, but usage here is generic logger.log based access 
	/// without manual use of ASL classes.
	/// </summary>
	[Obsolete("Could crash the application in Mac 10.12.0")]
	public sealed class AslAppender : ILogAppender, IDisposable
	{
		/// <summary>
		/// One SystemLog per managed thread id, created on first write from that thread and only
		/// read or added under a lock on this dictionary.
		/// </summary>
		Dictionary<int, SystemLog> clients = new Dictionary<int, SystemLog>();

		public AslAppender(string sourceName = "JobSender")
		{
			// A null source name becomes an empty string.
			SourceName = sourceName ?? "";
		}

		public string SourceName { get; private set; }

		public string Facility
		{
			get { return MacBranding.CompanyId+".PrintScout"; }
		}
		
		public bool Disposed { get; private set; }

		public void WriteLine(LogLevel level, string message)
		{
			if (Disposed)
				return;
			using (var msg = new Message(Message.Kind.Message))
			{
				// Debug and every level ranked after it are logged as "Notice"; lower-ranked
				// levels keep their enum name.
				msg.Level = ( level >= LogLevel.Debug ) ? "Notice" : level.ToString();
				msg.Msg = message;

				GetClient().Log(msg);
			}
		}

		SystemLog GetClient()
		{
			var threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

			SystemLog client = null;
			lock (clients)
			{
				if (!clients.TryGetValue(threadId, out client))
				{
					var optionFlags = default(SystemLog.Option);
					clients[threadId] = client = new SystemLog(SourceName, Facility, optionFlags);
					// Filter mask 255 lets every priority through on this client.
					client.SetFilter(255);
				}
			}
			return client;
		}

		public void Dispose()
		{
			Disposed = true;
			// Clients are closed and removed without taking the lock.
			foreach (var client in clients.Values)
				client.Dispose();
			clients.Clear();
		}

	} // class


} // ns
