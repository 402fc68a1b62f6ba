using System;
using System.Net;

namespace ElteLix.SecurePullPrint.JobManager
{
	/// <summary>
	/// The printer a job release request is for, as the cloud names it.
	/// </summary>
	public class Printer
	{
		/// <summary>
		/// Host name or IP address of the printer.
		/// </summary>
		public string Address { get; set; }

		/// <summary>
		/// The address chosen for the release, when one was chosen; else Address is used.
		/// </summary>
		public string AddressSelected { get; set; }

		public string MacAddress { get; set; }

		public string SnmpCommunity { get; set; }

		public Guid? SnmpConfigurationGuid { get; set; }

		public int? SnmpPort { get; set; }

		/// <summary>
		/// Address when it is a host name, else null.
		/// </summary>
		public string GetHostName()
		{
			return string.IsNullOrWhiteSpace(Address) || IPAddress.TryParse(Address, out _) ? null : Address;
		}

		/// <summary>
		/// Address when it is an IP address, else null.
		/// </summary>
		public string GetIpAddress()
		{
			return !string.IsNullOrWhiteSpace(Address) && IPAddress.TryParse(Address, out _) ? Address : null;
		}
	}
}
