using System;

namespace ElteLix.SecurePullPrint.Service.OsSpecific
{
	/// <summary>
	/// A user logged in to a desktop session.
	/// </summary>
	public class DesktopUserSession
	{
		public string Name { get; set; }
		public string Domain { get; set; }
		public Int32 SessionId { get; set; }
	}
}
