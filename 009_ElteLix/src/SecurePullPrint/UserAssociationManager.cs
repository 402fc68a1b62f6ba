using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Common;

namespace ElteLix.SecurePullPrint
{
    using ElteLix.SecurePullPrint.Service;
    using ElteLix.SecurePullPrint.Service.OsSpecific;

    /// <summary>
    /// A service to track user associations and to perform user login flows.
    /// </summary>
    /// <remarks>
    /// Users are registered with the cloud only when the cloud authentication type is ActiveDirectory.
    /// </remarks>
    internal class UserAssociationManager : IUserAssociationManager
    {
        /// <summary>
        /// Format version of the user association file.
        /// </summary>
        private const int UserBinVersion = 2;

        private readonly ICloudApiGateway _cloudApiGateWay;
        private readonly IUserIdentityManager _userIdentityManager;
        private readonly ISettingsManager _settingsManager;
        private readonly IUserTokenManager _userTokenManager;
        private readonly IRegistry _registry;
        private readonly IUsers _userService;
        private readonly IUserFactory _userFactory;

        /// <summary>
        /// Serialises only the file write; the dictionary itself is concurrent and is not guarded
        /// by this lock.
        /// </summary>
        private readonly object _lockObj = new object();
        private readonly string _associatedUsersFile;
        /// <summary>
        /// Replaced wholesale when the authentication provider or email setting changes, so readers
        /// must not cache this reference across calls.
        /// </summary>
        private ConcurrentDictionary<string, UserAssociationRecord> _users = new ConcurrentDictionary<string, UserAssociationRecord>();

        [ExcludeFromCodeCoverage]
        private class UserAssociationRecord
        {
            public string Id { get; set; }
            public string NetworkId { get; set; }
            public string ReportingUserId { get; set; }
            public string ReportingUserDomain { get; set; }
        }

        [ExcludeFromCodeCoverage]
        private class AssociatedUsers
        {
            /// <summary>
            /// bin file format version
            /// </summary>
            public int Version { get; set; }
            public string LastUpdated { get; set; }

            /// <summary>
            /// Read only to detect files older than format version 2; such files are ignored rather
            /// than migrated.
            /// </summary>
            [Obsolete("Use typed version instead. Exists for associatedUsers.Version < 2")]
            public IDictionary<string, string> Users { get; set; }
            public IDictionary<string, UserAssociationRecord> Associations { get; set; }
        }

        public UserAssociationManager(
            ICloudApiGateway cloudApiGateWay,
            IUserIdentityManager userIdentityManager,
            ISettingsManager settingsManager,
            IUserTokenManager userTokenManager,
            IRegistry registry,
            IUsers userService,
            IUserFactory userFactory,
            string overrideUserFile = null)
        {
            _cloudApiGateWay = cloudApiGateWay ?? throw new ArgumentNullException(nameof(cloudApiGateWay));
            _userIdentityManager = userIdentityManager ?? throw new ArgumentNullException(nameof(userIdentityManager));
            _userTokenManager = userTokenManager ?? throw new ArgumentNullException(nameof(userTokenManager));
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            _userService = userService ?? throw new ArgumentNullException(nameof(userService));
            _userFactory = userFactory ?? throw new ArgumentNullException(nameof(userFactory));

            // An empty override string is treated like null and falls back to the default file
            // under the app data folder.
            _associatedUsersFile = !string.IsNullOrEmpty(overrideUserFile) 
                ? overrideUserFile 
                : Path.Combine(Settings.AppDataFolder, "Registration", "Users.bin");

            // Handlers are attached before Load, so an event raised during construction may act on
            // a dictionary that is still empty.
            _userIdentityManager.IdentityRemoved += UserIdentityManager_IdentityRemoved;
            _settingsManager.SettingsChanged += SettingsManager_SettingsChanged;

            // A missing or unreadable file leaves the history empty; construction never fails
            // because of it.
            Load();
        }

        /// <summary>
        /// Gets a list of user id hashes to which a user has been associated. 
        /// </summary>
        /// <returns>List of id hashes.</returns>
        /// <remarks>This is for diagnostic purposes and should not be used for any other purpose.</remarks>
        public List<string> GetUserIdHashs()
        {
            return _users.Keys.ToList();
        }

        /// <summary>
        /// Notifies the Cloud that the specified user is associated with the reporting user.
        /// <para>
        /// If the user has no refresh token yet, the user is registered with the cloud first.
        /// </para>
        /// <para>
        /// Nothing is done in serverless mode or when the authentication type is not ActiveDirectory.
        /// </para>
        /// </summary>
        /// <param name="userAssociation">User to associate.</param>
        public void AssociateUser(LocalUserAssociation userAssociation)
        {
            // Serverless mode and non directory authentication both leave the association
            // untouched and write nothing.
            if (_registry.IsBlueprintServerlessMode)
                return;

            if (_settingsManager.LastKnownGood.SecureReleaseSettings.AuthenticationType != AuthenticationType.ActiveDirectory)
            {
                return;
            }

            try
            {
                var pullPrintUser = _userFactory.UserFrom(userAssociation.UserName, userAssociation.DomainName, userAssociation.IsLocalUser);
                // The caller's object is changed here, so the resolved domain is visible to the
                // caller after this method returns.
                userAssociation.DomainName = pullPrintUser.Domain; // the domain may have been resolved from username in case the domain is missing on user info
                var userIdHash = _userFactory.IdHash(pullPrintUser);

                var reportedUserId = $"{userAssociation.ReportedUserName}@{userAssociation.ReportedDomainName}";
                Logger.Log("[UserAssociationManager.AssociateUser] Associating " + reportedUserId + " with UserId " + userIdHash);

                var createDeepLink = false;
                var userInfo = _userIdentityManager.GetUserInfo(pullPrintUser);
                // A user with no stored info, or with info but no refresh token, is registered
                // first; registration itself makes the cloud association, so the separate call
                // below is skipped when it succeeded.
                if (userInfo == null || string.IsNullOrEmpty(userInfo.RefreshToken))
                {
                    Logger.Log("[UserAssociationManager.AssociateUser] Registering AD user to the Beacon service...");
                    userInfo = RegisterActiveDirectoryUser(pullPrintUser, userAssociation.ReportedUserName,
                        userAssociation.ReportedDomainName);
                    createDeepLink = userInfo != null;
                }

                // An identical reported id with a network id already set means nothing changed, so
                // no cloud call or file write happens. The id comparison ignores case.
                if (_users.TryGetValue(userIdHash, out UserAssociationRecord existing))
                {
                    if (string.Equals(existing.Id, reportedUserId, StringComparison.OrdinalIgnoreCase) && existing.NetworkId != null)
                        return;
                }

                var registration = new AssociateUserRequest
                {
                    UserName = userAssociation.ReportedUserName,
                    DomainName = userAssociation.ReportedDomainName,
                    UserHash = userIdHash
                };

                // Runs when registration was not needed or returned null; in that case the
                // existing access token is used to report the association.
                if (!createDeepLink)
                {
                    // Blocks on the async token call; any exception, including one wrapped by
                    // Result, falls to the catch below and is only logged.
                    var userAccessToken = _userTokenManager.GetExistingUserAccessTokenAsync(pullPrintUser, false).Result;
                    _cloudApiGateWay.AssociateUser(registration, userAccessToken);
                }

                // The record is stored even if the user has no network account id beyond the
                // reported name; NetworkId and ReportingUserId both hold the reported user name.
                _users[userIdHash] = new UserAssociationRecord
                {
                    Id = reportedUserId,
                    NetworkId = registration.UserName,
                    ReportingUserId = registration.UserName,
                    ReportingUserDomain = registration.DomainName
                };

                SaveAsJsonNoThrow();
            }
            catch (Exception e)
            {
                Logger.LogError("[AssociateUser] Register user association {0}@{1} failed. {2}",
                    userAssociation.ReportedUserName, userAssociation.ReportedDomainName, e.Message);
            }
        }

        /// <summary>
        /// Registers the user to the Cloud so the user can login.
        ///
        /// User has to be associated with this computer and the user has logged in once at least.
        /// Call this method when:
        /// - LocalUserAssociation happens
        /// - SettingsChanged happens
        /// </summary>
        /// <param name="user">local user</param>
        /// <param name="reportedUserName">optional parameter for registering reported user when user != reported user</param>
        /// <param name="reportedDomainName">optional parameter for registering reported user when user != reported user</param>
        /// <remarks>
        /// The username is sent to the cloud so users can retrieve that username from the cloud;
        /// The username is only used as informative data, not used as unchantable semantic data like userId.
        /// </remarks>
        /// <returns>updated User</returns>
        public UserInfo RegisterActiveDirectoryUser(Evritro.Mps.SecurePullPrint.Interfaces.User user, string reportedUserName = null, string reportedDomainName = null)
        {
            // Both name and domain are required because the id hash and the default reported name
            // and domain come from them.
            if(string.IsNullOrEmpty(user?.Name) || string.IsNullOrEmpty(user?.Domain))
            {
                throw new ArgumentException(nameof(user));
            }

            if (_settingsManager.LastKnownGood.SecureReleaseSettings?.AuthenticationType != AuthenticationType.ActiveDirectory)
            {
                throw new InvalidOperationException("Operation not allowed when AuthenticationType is not ActiveDirectory");
            }

            // reported data if we want user-facing data to be different from what the spooler reports
            var id = _userFactory.IdHash(user);
            // The reported name and domain default to the local user's values when not given
            // separately, for example "alice" in "CORP" gives alice@CORP.
            var reportingUser = new AssociateUserRequest
            {
                UserName = reportedUserName ?? user.Name,
                DomainName = reportedDomainName ?? user.Domain,
                UserHash = id
            };

            var response = _cloudApiGateWay.RegisterActiveDirectoryUser(reportingUser);
            if (response == null)
            {
                Logger.Log("[UserAssociation.LoginActiveDirectoryUser] Old PrintScourApi or Blueprint may not return AccessTokenResponse");
            }
            else if (string.IsNullOrEmpty(response.RefreshToken))
            {
                Logger.LogError("[UserAssociation.LoginActiveDirectoryUser] PrintScourApi did not return an offline access token");
            }

            // An id from the identity token wins over the locally computed hash, and that id is
            // what gets stored below.
            if (!string.IsNullOrEmpty(response?.IdentityToken))
            {
                var userIdFromToken = Obfuscation.TryGetUserReferenceIdFromToken(response.IdentityToken);
                if (userIdFromToken != null && userIdFromToken != id)
                {
                    Logger.Log(
                        $"[UserAssociation.LoginActiveDirectoryUser] Identity server prefers userId '{userIdFromToken}' over userHash '{id}'");
                    id = userIdFromToken;
                }
            }

            // A null response still produces and stores a UserInfo, with a null refresh token, so
            // a later AssociateUser will try to register again.
            if (response != null)
            {
                // A missing expiry is pooled as zero seconds.
                var pooledTokenResponse = new Token(response.AccessToken, response.TokenType, response.ExpiresIn ?? 0, response.RefreshToken);
                _userTokenManager.PoolToken(user, pooledTokenResponse);
            }

            var userInfo = new UserInfo
            {
                AuthenticationType = AuthenticationType.ActiveDirectory,
                Id = id,
                RefreshToken = response?.RefreshToken,
                LastUpdatedUtcTime = DateTime.UtcNow.ToString("s")
            };

            Logger.Log($"[UserAssociation.RegisterActiveDirectoryUser] Add user {user} to userIdentityManager.");
            _userIdentityManager.SetUserInfo(user, userInfo);

            return userInfo;
        }

        /// <summary>
        /// Starts up a login flow that will lead to the user being registered with the cloud.
        /// </summary>
        /// <returns>An await-able task.</returns>
        /// <remarks>
        /// <para>
        /// When the cloud authentication type is ActiveDirectory,
        /// the user is registered with the cloud in the background.
        /// </para>
        /// <para>
        /// Otherwise, unless this is a print server, this starts up the setup guide
        /// in the user's session, which leads to the user being registered with the cloud.
        /// </para>
        /// </remarks>
        public Task StartUserLoginFlow(string username, string domain)
        {
            var user = _userFactory.UserFrom(username, domain);
            var authenticationType = _settingsManager.LastKnownGood.SecureReleaseSettings.AuthenticationType;
            if (authenticationType == AuthenticationType.ActiveDirectory)
            {
                // Registration runs in the background; the returned task never faults because
                // errors are logged inside it.
                return Task.Run(() =>
                {
                    try
                    {
                        RegisterActiveDirectoryUser(user);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "[UserAssociation.StartUserLoginFlow] LoginActiveDirectoryUser");
                    }
                });
            }

            // Reached only for non directory authentication; a print server has no interactive
            // session to show the setup guide in.
            if (_registry.IsPrintServer)
            {
                Logger.LogError("[UserAssociation.StartUserLoginFlow] Interactive login not supported in PrintServer. AuthenticationType='{0}", authenticationType);
                return Task.CompletedTask;
            }
            
            var session = _userService.FindUserSession(user.Name, user.Domain, user.IsLocal);
            // A negative session number means no logged-in session was found for the user.
            if(session < 0)
            {
                Logger.Log("[UserAssociation.StartUserLoginFlow] cannot find the user session, {0}@{1}", user.Name, user.Domain);
                return Task.CompletedTask;
            }
            _userService.StartPrintScoutUi(session, "--SetupGuide --started-by-spooler");

            return Task.CompletedTask;
        }

        /// <summary>
        /// Handler of Identity Removed event.
        /// </summary>
        private void UserIdentityManager_IdentityRemoved(object sender, Core.IdentityRemovedEventArgs e)
        {
            // The hash is rebuilt from name and domain alone, so it must match the hash produced
            // when the record was added.
            var userHash = _userFactory.UserFrom(e.User.Name, e.User.Domain).IdHash();
            if (_users.TryRemove(userHash, out var record))
            {
                Logger.Log("[UserAssociationManager.IdentityRemoved] user association history item {0} removed.", userHash);
                SaveAsJsonNoThrow();
            }
        }

        /// <summary>
        /// Handler of Settings Changed event.
        /// </summary>
        private void SettingsManager_SettingsChanged(object sender, Core.SettingsChangedEventArgs e)
        {
            // History is kept unless the authentication provider or the email authentication flag
            // changes; null settings on both sides count as equal.
            if (e.OldSettings?.SecureReleaseSettings?.AuthenticationProvider == e.NewSettings?.SecureReleaseSettings?.AuthenticationProvider
                && e.OldSettings?.SecureReleaseSettings?.EmailAuthenticationEnabled == e.NewSettings?.SecureReleaseSettings?.EmailAuthenticationEnabled)
            {
                return;
            }
            Logger.Log("[UserAssociationManager.SettingsChanged] user association history removed.");
            // Associations made under the old provider are dropped, and the empty history is
            // written to the file.
            _users = new ConcurrentDictionary<string, UserAssociationRecord>();
            SaveAsJsonNoThrow();
        }

        /// <summary>
        /// Loads all User Association history.
        /// </summary>
        private void Load()
        {
            try
            {
                if (File.Exists(_associatedUsersFile))
                {
                    LoadAsJson();
                    Logger.LogVerbose("[UserAssociationManager.Load] {0} user association history items loaded.", _users.Count);
                }
            }
            catch (Exception e)
            {
                Logger.LogError("[UserAssociationManager.Load] Exception: {0}", e.Message);
            }
        }

        /// <summary>
        /// Loads user association history as json.
        /// </summary>
        /// <returns>Always true.</returns>
        private bool LoadAsJson()
        {
            // Read errors here are not caught locally; they reach the catch in Load.
            var json = File.ReadAllText(_associatedUsersFile);

            try
            {
                var associatedUsers = JsonConvert.DeserializeObject<AssociatedUsers>(json);
                // Older formats leave the history empty; the next save rewrites the file in the
                // current format.
                if (associatedUsers.Version < UserBinVersion)
                {
                    Logger.LogVerbose("[UserAssociationManager.LoadAsJson] Old Users.bin file detected");
                    return true;
                }
                
                // A file with Version 2 or above but no Associations throws here and is logged as
                // not loadable.
                foreach (var pair in associatedUsers.Associations)
                {
                    // Entries are merged into the current dictionary rather than replacing it.
                    _users[pair.Key] = pair.Value;
                }

            }
            catch (Exception e)
            {
                Logger.LogVerbose("[UserAssociationManager.LoadAsJson] Cannot load history file as Json, {0}", e.Message);
            }
            return true;
        }

        /// <summary>
        /// Saves user association history as bin.
        /// </summary>
        /// <returns>On success, true and false overwise.</returns>
        private bool SaveAsJsonNoThrow()
        {
            try
            {
                // The live dictionary is serialised directly, so concurrent changes can show up in
                // the written snapshot.
                var associatedUsers = new AssociatedUsers
                {
                    Version = UserBinVersion,
                    LastUpdated = DateTime.UtcNow.ToString("s"),
                    Associations = _users
                };

                // Null record fields are left out of the file, and they deserialise back as null.
                var json = JsonConvert.SerializeObject(associatedUsers, new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore
                });

                lock (_lockObj)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_associatedUsersFile));
                    File.WriteAllText(_associatedUsersFile, json);
                }
            }
            catch (Exception e)
            {
                Logger.LogError("[UserAssociationManager.SaveAsJsonNoThrow] Exception: {0}", e.Message);
                return false;
            }

            return true;
        }
    }
}
