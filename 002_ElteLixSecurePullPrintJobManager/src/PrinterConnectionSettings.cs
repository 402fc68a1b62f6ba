using System;

namespace ElteLix.SecurePullPrint.JobManager
{
	/// <summary>
	/// Timeouts for the connection to a printer; each may be overridden by the service settings.
	/// </summary>
	public class PrinterConnectionSettings
	{
		public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(30);

		public TimeSpan SendTimeout { get; set; } = TimeSpan.FromMinutes(5);

		public TimeSpan ReceiveTimeout { get; set; } = TimeSpan.FromMinutes(5);

		public TimeSpan CloseTimeout { get; set; } = TimeSpan.FromSeconds(30);
	}
}
