using System;

namespace ElteLix.SecurePullPrint.Service.OsSpecific
{
    /// <summary>
    /// Encapsulates details specific to a particular user
    /// </summary>
    public interface IUsers : IUsersElectronSupport
    {
        /// <summary>
        /// Create short cut to local kiosk on user's desktop
        /// </summary>
        void CreateShortcuts(string setupGuideShortcutName, string jobManagementShortcutName);
        /// <summary>
        /// Gets the domain of the local user.
        /// </summary>
        string LocalUserDomain();

        /// <summary>
        /// Find local user
        /// </summary>
        /// <returns>Session_id</returns>
        Int32 FindALoggedInUserSession();

        /// <summary>
        /// Query user for local session for locale
        /// </summary>
        /// <param name="sessionId">Session id</param>
        /// <returns>Locale</returns>
        string QueryUserSessionForLocale(Int32 sessionId);
    }
}
