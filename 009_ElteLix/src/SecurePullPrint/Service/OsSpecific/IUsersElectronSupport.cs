using System;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Service.OsSpecific
{
	/// <summary>
	/// Finds the desktop sessions of users and starts the desktop app in them.
	/// </summary>
	public interface IUsersElectronSupport
	{
		/// <summary>
		/// Returns the session of the given user, or a negative number when the user has no logged-in session.
		/// </summary>
		Int32 FindUserSession(string userName, string domain, bool? isLocal);

		/// <summary>
		/// Starts the desktop app in the given session with the given command line.
		/// </summary>
		void StartPrintScoutUi(Int32 sessionId, string arguments);

		DesktopUserSession QueryUserSession(Int32 sessionId);

		IEnumerable<DesktopUserSession> ListDesktopUsers();
	}
}
