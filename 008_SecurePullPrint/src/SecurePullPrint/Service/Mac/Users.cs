namespace SecurePullPrint.Service.Mac
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using Mono.Unix.Native;
	using ElteLix.PrintAgent;
	using ElteLix.SecurePullPrint.Core;
	using ElteLix.SecurePullPrint.Service;
	using ElteLix.SecurePullPrint.Service.OsSpecific;

	/// <summary>
	/// Desktop sessions on macOS: the user owning the console is the one logged-in session, and
	/// its session id is that user's uid.
	/// </summary>
	public class Users : IUsers
	{
		public Int32 FindUserSession(string userName, string domain, bool? isLocal)
		{
			var session = FindALoggedInUserSession();
			var user = QueryUserSession(session);
			return user != null && string.Equals(user.Name, userName, StringComparison.OrdinalIgnoreCase) ? session : -1;
		}

		public void StartPrintScoutUi(Int32 sessionId, string arguments)
		{
			// The app folder sits inside the bundle: .../printscout-ui.app/Contents/Resources/app
			var appPath = ServiceLocator.Registry.PrintScoutUiAppPath;
			var bundle = appPath.Substring(0, appPath.IndexOf(".app", StringComparison.Ordinal) + ".app".Length);
			if (sessionId < 0 || !Directory.Exists(bundle))
			{
				Logger.Log($"[Users.StartPrintScoutUi] Skip '{arguments}' - session {sessionId}, app '{bundle}'");
				return;
			}

			Logger.Log($"[Users.StartPrintScoutUi] Starting in session {sessionId}: {arguments}");
			MacHelper.ExecuteCmd("/bin/launchctl", $"asuser {sessionId} /usr/bin/open -a \"{bundle}\" --args {arguments}", dontThrow: true, waitForExit: false);
		}

		public DesktopUserSession QueryUserSession(Int32 sessionId)
		{
			var passwd = sessionId < 0 ? null : Syscall.getpwuid((uint)sessionId);
			return passwd == null
				? null
				: new DesktopUserSession { Name = passwd.pw_name, Domain = LocalUserDomain(), SessionId = sessionId };
		}

		public IEnumerable<DesktopUserSession> ListDesktopUsers()
		{
			var user = QueryUserSession(FindALoggedInUserSession());
			return user == null ? Enumerable.Empty<DesktopUserSession>() : new[] { user };
		}

		/// <summary>
		/// The app is reached from /Applications on macOS; no desktop shortcuts are made.
		/// </summary>
		public void CreateShortcuts(string setupGuideShortcutName, string jobManagementShortcutName)
		{
			Logger.Log($"[Users.CreateShortcuts] No shortcuts on macOS ('{setupGuideShortcutName}', '{jobManagementShortcutName}')");
		}

		public string LocalUserDomain()
		{
			return Misc.MachineName;
		}

		/// <summary>
		/// Returns the uid of the user owning the console, or -1 when nobody but root is logged in.
		/// </summary>
		public Int32 FindALoggedInUserSession()
		{
			if (Syscall.stat("/dev/console", out var stat) != 0 || stat.st_uid == 0)
			{
				return -1;
			}

			return (Int32)stat.st_uid;
		}

		public string QueryUserSessionForLocale(Int32 sessionId)
		{
			var user = QueryUserSession(sessionId);
			if (user == null)
			{
				return null;
			}

			// AppleLocale reads like "en_US"; the language part is the locale the service keeps.
			var result = MacHelper.ExecuteCmd("/usr/bin/sudo", $"-u \"{user.Name}\" /usr/bin/defaults read -g AppleLocale", 5000, dontThrow: true);
			var locale = result.Succeeded ? result.StdOut.Trim() : null;
			return string.IsNullOrEmpty(locale) ? null : locale.Split('_', '-')[0];
		}
	}
}
