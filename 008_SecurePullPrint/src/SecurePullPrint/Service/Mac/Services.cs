namespace SecurePullPrint.Service.Mac
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using ElteLix.SecurePullPrint.Core;
	using ElteLix.SecurePullPrint.Service.OsSpecific;
	using ElteLix.PrintAgent;

	/// <summary>
	/// Host services on macOS: free local ports, and the one region the machine was registered in.
	/// </summary>
	public class Services : IServices
	{
		public int FindAvailablePort(int startPort)
		{
			for (var port = startPort; port <= IPEndPoint.MaxPort; port++)
			{
				try
				{
					// A port counts as free when a listener can bind it on the loopback address.
					var listener = new TcpListener(IPAddress.Loopback, port);
					listener.Start();
					listener.Stop();
					return port;
				}
				catch (SocketException)
				{
					Logger.LogVerbose($"[Services.FindAvailablePort] Port {port} in use");
				}
			}

			throw new InvalidOperationException($"No free port from {startPort}");
		}

		public string CurrentRegion()
		{
			return KeyValueStorage.Instance.ReadString(StorageType.Default, "RegisteredRegion");
		}

		/// <summary>
		/// A Mac is registered in one region; it is the only one listed.
		/// </summary>
		public string[] ListRegions()
		{
			var region = CurrentRegion();
			return string.IsNullOrEmpty(region) ? new string[0] : new[] { region };
		}

		public void SwitchRegion(string region)
		{
			throw new PlatformNotSupportedException();
		}
	}
}
