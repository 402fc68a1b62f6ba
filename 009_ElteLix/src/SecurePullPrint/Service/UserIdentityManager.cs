/*
 * Holds each user's identity record in an in-memory cache keyed by the user's UPN key. The cache
 * is backed by per-user records encrypted with the site key and written through IUserScopeStorage,
 * and entries from a legacy protected file, loaded once at construction, are folded in.
 * GetUserInfo is the central read path: it tries the cache, then loads and validates the stored
 * record, then falls back to the legacy entry and moves it into the new storage. SetUserInfo,
 * SetUserPinCreated and SetRefreshToken all read through it before writing, under a per-UPN lock.
 * A change of authentication provider or email-auth setting drops all cached and legacy users.
 */
using Newtonsoft.Json;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Common;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// In-memory user identity manager persisting to user scope storage,
    /// migrating identities from the legacy file.
    /// </summary>
    public class UserIdentityManager : IUserIdentityManager, IUserIdentityReader
    {
        /// <summary>
        /// Legacy persisted user identities file.
        /// </summary>
        public const string LegacyFilename = "UserIdentities.dat";

        /// <summary>
        /// New user storage
        /// </summary>
        public const string UserStoragePath = "UserIdentity.dat";

        /// <summary>
        /// Guards concurrent access to <see cref="LegacyFilename"/> file.
        /// </summary>
        private static readonly object FileLockObj = new object();

        /// <summary>
        /// Entries read from the legacy file, keyed as DOMAIN\name. Each is removed the first time
        /// GetUserInfo sees its user.
        /// </summary>
        private readonly ConcurrentDictionary<string, UserInfo> _legacyUsers = new ConcurrentDictionary<string, UserInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Validated records keyed by UPN key, case-insensitive. A hit in GetUserInfo skips storage
        /// and the server check.
        /// </summary>
        private readonly ConcurrentDictionary<string, UserInfo> _cachedUsers = new ConcurrentDictionary<string, UserInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One lock object per UPN key, created on first use and never removed.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _userLocks = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly ISettingsManager _settingsManager;
        private readonly ICloudApiGateway _cloudApiGateway;
        private readonly IUserScopeStorage _userScopeStorage;
        private readonly ISecurePullPrintIdentity _sppIdentity;
        /// <summary>
        /// Full path of the legacy file inside the folder given to the constructor.
        /// </summary>
        private readonly string _legacyPersistFile;

        public UserIdentityManager(string legacyPersistFolder, ISettingsManager settingsManager, ICloudApiGateway cloudApiGateway, IUserScopeStorage userScopeStorage, ISecurePullPrintIdentity sppIdentity)
        {
            if (string.IsNullOrWhiteSpace(legacyPersistFolder))
            {
                throw new ArgumentException("legacyPersistFolder cannot be empty.");
            }

            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            _cloudApiGateway = cloudApiGateway ?? throw new ArgumentNullException(nameof(cloudApiGateway));
            _userScopeStorage = userScopeStorage ?? throw new ArgumentNullException(nameof(userScopeStorage));
            _sppIdentity = sppIdentity ?? throw new ArgumentNullException(nameof(sppIdentity));
            _legacyPersistFile = Path.Combine(legacyPersistFolder, LegacyFilename);

            // A missing or unreadable legacy file yields null and simply leaves the legacy map
            // empty; construction does not fail on it.
            var loadedLegacyUsers = LoadUsersNoThrow(_legacyPersistFile);
            if (loadedLegacyUsers != null)
            {
                foreach (var legacyUser in loadedLegacyUsers)
                {
                    // Keys are rewritten on load so they match what LegacyKeyFor builds for a live
                    // user. If two old keys migrate to the same value, only the later one is kept.
                    _legacyUsers[MigrateLegacyKey(legacyUser.Key)] = legacyUser.Value;
                }
            }

            // Stays subscribed for the object's lifetime. The handler clears users when the
            // authentication setup changes.
            settingsManager.SettingsChanged += SecureReleaseSettingsChanged;

            Logger.Log("[UserIdentityManager.ctor] Constructed with {0} legacy users loaded.", _legacyUsers.Count);
        }

        /// <summary>
        /// Authentication type currently in use.
        /// </summary>
        public AuthenticationType CurrentAuthenticationType => _settingsManager.LastKnownGood.SecureReleaseSettings?.AuthenticationType ?? AuthenticationType.Unspecified;

        /// <summary>
        /// Get Configured user identity state
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public UserInfo GetUserInfo(IUser user)
        {
            // Throws when the user has no name, before any lock or lookup.
            ThrowOnInvalidUser(user);

            // The legacy map and the cache use different keys, so both are computed.
            var key = LegacyKeyFor(user);
            var upn = UpnFor(user);

            // Lock objects are reentrant, so SetUserInfo and the other writers can call this
            // method while already holding the same per-user lock.
            lock (GetUserLock(upn))
            {
                _legacyUsers.TryGetValue(key, out var lu);
                _cachedUsers.TryGetValue(upn, out var newUser);

                if (newUser == null)
                {
                    Logger.Log($"[UserIdentityManager.GetUserInfo] Try loading user {user} from user storage...");

                    // Only reached on a cache miss. Load errors are logged and give null, which is
                    // treated like no stored record.
                    newUser = LoadUser(user, true);
                    if (newUser != null)
                    {
                        //reject user if AuthType don't match
                        if (newUser.AuthenticationType != CurrentAuthenticationType && newUser.AuthenticationType != AuthenticationType.Unspecified)
                        {
                            // Reached only when both types are set and differ; a stored
                            // Unspecified type passes whatever the current type is.
                            Logger.Log($"[UserIdentityManager.GetUserInfo] Saved AuthenticationType '{newUser.AuthenticationType}' not matching current type {CurrentAuthenticationType}");
                            newUser = null;
                        }
                        //reject user for email auth if email missing
                        else if (CurrentAuthenticationType == AuthenticationType.Email && string.IsNullOrEmpty(newUser.Email))
                        {
                            // With email authentication active, a record without an email cannot
                            // be used.
                            Logger.Log($"[UserIdentityManager.GetUserInfo] Checked {user} on load, Email auth detected but user email is missing.");
                            newUser = null;
                        }
                        //reject user if refreshtoken is empty
                        else if (string.IsNullOrEmpty(newUser.RefreshToken))
                        {
                            Logger.Log($"[UserIdentityManager.GetUserInfo] Checked {user} on load, user refresh token is missing.");
                            newUser = null;
                        }
                        else
                        {
                            // check refresh token with server
                            var args = new IdentityValidatingEventArgs(user, newUser.RefreshToken);
                            // Subscribers may mark the token revoked or hand back a replacement on
                            // the args; with no subscribers, only the empty default handler runs.
                            IdentityValidating(this, args);
                            if (args.Revoked)
                            {
                                // login token revoked, do not use this user
                                Logger.Log($"[UserIdentityManager.GetUserInfo] Checked refresh token for {user} with server, user status is revoked.");
                                newUser = null;
                            }
                            else if (newUser.RefreshToken != args.RefreshToken && !string.IsNullOrEmpty(args.RefreshToken))
                            {
                                // A rotated token from the server replaces the stored one and is
                                // saved at once; an empty returned token is ignored.
                                newUser.RefreshToken = args.RefreshToken;
                                SaveUser(user, newUser, true);
                            }
                        }

                        if (newUser == null)
                        {
                            // A rejected record is erased from storage so the next lookup does not
                            // reload it. This also raises IdentityRemoved.
                            DeleteUser(user, true);
                        }
                        else
                        {
                            // Only records that passed every check are cached.
                            _cachedUsers[upn] = newUser;
                        }
                    }
                }

                // migration from legacy
                if (newUser == null && lu?.RefreshToken != null)
                {
                    // The legacy entry is reused only when nothing usable came from the cache or
                    // storage and it carries a refresh token. It skips the revocation check and
                    // takes the live user's name and domain before being saved in the new
                    // encrypted form.
                    newUser = lu;
                    newUser.Name = user.Name;
                    newUser.Domain = user.Domain;
                    _cachedUsers[upn] = newUser;
                    SaveUser(user, newUser, true);
                }

                if (lu != null)
                {
                    // The legacy entry is dropped whenever one existed, whether migrated or not,
                    // and the file is rewritten without it. A user found in the new storage
                    // therefore also clears a leftover legacy copy.
                    _legacyUsers.TryRemove(key, out _);
                    SaveLegacyUsersNoThrow();
                }

                // Secondary check, basically user may switch its authentication method back and forth
                // but we still reject the user coming from a loaded/migrated source
                if (newUser != null && newUser.AuthenticationType != CurrentAuthenticationType && newUser.AuthenticationType != AuthenticationType.Unspecified)
                {
                    // This check also covers cached and migrated records, which did not pass the
                    // load-time type check; a mismatch evicts the record from both the cache and
                    // storage.
                    Logger.Log($"[UserIdentityManager.GetUserInfo] Existing user's authType '{newUser.AuthenticationType}' does not match '{CurrentAuthenticationType}'");
                    newUser = null;
                    _cachedUsers.TryRemove(upn, out _);
                    DeleteUser(user, true);
                }

                // Null means the user has to authenticate again.
                return newUser;
            }
        }

        /// <summary>
        /// Update State of the newly created user
        /// </summary>
        /// <param name="user"></param>
        /// <param name="userInfo"></param>
        public void SetUserInfo(IUser user, UserInfo userInfo)
        {
            // The user needs a name and the incoming record an Id; either failure throws before
            // anything changes.
            ThrowOnInvalidUser(user);
            ThrowOnInvalidUserInfo(userInfo);
            // Declared outside the lock because the IdentityAdded decision runs after release.
            // That decision compares the incoming Id and RefreshToken, not the merged copy, so an
            // incoming null token with an old one present counts as a change.
            UserInfo oldValue;

            var upn = UpnFor(user);
            
            lock (GetUserLock(upn))
            {
                // May return null, in which case only the incoming values are used below.
                oldValue = GetUserInfo(user);

                // Merges rather than replaces. Null fields keep the old value, HasPin stays true
                // once set, an Unspecified type becomes the current one, and a missing timestamp
                // becomes now in the sortable "s" format. For example, a record with only Id and
                // RefreshToken keeps the previous Email and HasPin.
                var userInfoCopy = new UserInfo()
                {
                    AuthenticationType = userInfo.AuthenticationType == AuthenticationType.Unspecified ? CurrentAuthenticationType : userInfo.AuthenticationType,
                    Id = userInfo.Id,
                    Name = userInfo.Name ?? user.Name,
                    Domain = userInfo.Domain ?? user.Domain,
                    Email = userInfo.Email ?? oldValue?.Email,
                    HasPin = userInfo.HasPin || (oldValue?.HasPin ?? false),
                    RefreshToken = userInfo.RefreshToken ?? oldValue?.RefreshToken,
                    LastUpdatedUtcTime = userInfo.LastUpdatedUtcTime ?? DateTime.UtcNow.ToString("s")
                };

                _cachedUsers[upn] = userInfoCopy;
                // Storage errors are only logged, so the cache can hold a record that was not
                // persisted.
                SaveUser(user, userInfoCopy, true);
            }

            // If user did not change there is no need to update to cloud
            // Log the new user e.g. user just created
            if (!string.Equals(oldValue?.Id, userInfo.Id, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(oldValue?.RefreshToken, userInfo.RefreshToken, StringComparison.Ordinal))
            {
                // If refresh token has changed then notify that the user has done this. This helps in case of PIN to Email changes using 'login with a different account'
                IdentityAdded(this, new IdentityAddedEventArgs(user));
            }
        }

        /// <summary>
        /// Marks the user as having a PIN, reading the current record through GetUserInfo.
        /// </summary>
        public void SetUserPinCreated(IUser user)
        {
            ThrowOnInvalidUser(user);
            var upn = UpnFor(user);

            lock (GetUserLock(upn))
            {
                var userInfo = GetUserInfo(user);
                if (userInfo == null)
                {
                    // No usable record, for example after revocation or an auth-type mismatch, so
                    // there is nothing to mark.
                    throw new InvalidOperationException($"Cannot load user {user}");
                }

                // If HasPin is already set, there is no write and no new timestamp.
                if (!userInfo.HasPin)
                {
                    userInfo.HasPin = true;
                    userInfo.LastUpdatedUtcTime = DateTime.UtcNow.ToString("s");
                    // Unlike the other writers, a storage failure here propagates to the caller,
                    // and it happens before the cache assignment below.
                    SaveUser(user, userInfo, false);
                    _cachedUsers[upn] = userInfo;
                }
            }
        }

        /// <summary>
        /// Removes every legacy and cached record whose Email equals the address by exact,
        /// case-sensitive comparison; no per-user lock is taken.
        /// </summary>
        public void RemoveUsersOfEmail(string emailAddress)
        {
            var updateLegacyFile = false;

            foreach (var item in _legacyUsers)
            {
                // Removing from a ConcurrentDictionary while enumerating it is allowed, and
                // TryRemove only reports success for the thread that actually removed the key.
                if (item.Value.Email == emailAddress && _legacyUsers.TryRemove(item.Key, out _))
                {
                    updateLegacyFile = true;
                    Logger.Log("[UserIdentityManager.RemoveUsersOfEmail] Remove '{0}' of email {1}", item.Key, emailAddress);
                }
            }

            if (updateLegacyFile)
            {
                // The legacy file is rewritten once, after all matches are gone.
                SaveLegacyUsersNoThrow();
            }

            foreach (var item in _cachedUsers)
            {
                // Only records present in the cache are deleted from storage here.
                if (item.Value.Email == emailAddress && _cachedUsers.TryRemove(item.Key, out var userInfo))
                {
                    // try best effort converting back to user
                    var user = new User()
                    {
                        Name = userInfo.Name,
                        Domain = userInfo.Domain
                    };

                    if (string.IsNullOrEmpty(user.Name) || string.IsNullOrEmpty(user.Domain))
                    {
                        // Fallback when the record lacks a name or domain: the cache key is split
                        // at its first '@', so user1@CORP gives user1 and CORP. A key without '@'
                        // supplies the whole key as both.
                        var split = item.Key.Split(new[] { '@' }, 2);
                        user.Name = split.First();
                        user.Domain = split.Last();
                    }

                    Logger.Log("[UserIdentityManager.RemoveUsersOfEmail] Remove '{0}' of email {1}", item.Key, emailAddress);

                    // Deletion failures are logged; a successful deletion raises IdentityRemoved.
                    DeleteUser(user, true);
                }
            }
        }

        /// <summary>
        /// Replaces the stored refresh token; throws InvalidOperationException when GetUserInfo
        /// finds no usable record.
        /// </summary>
        public void SetRefreshToken(IUser user, string refreshToken)
        {
            ThrowOnInvalidUser(user);
            var upn = UpnFor(user);

            lock (GetUserLock(upn))
            {
                var userInfo = GetUserInfo(user);
                if (userInfo == null)
                {
                    throw new InvalidOperationException($"Cannot load user {user}");
                }

                // The same token means no write. Otherwise the timestamp is refreshed and the
                // record is cached and saved, with save errors only logged.
                if (userInfo.RefreshToken != refreshToken)
                {
                    userInfo.RefreshToken = refreshToken;
                    userInfo.LastUpdatedUtcTime = DateTime.UtcNow.ToString("s");
                    _cachedUsers[upn] = userInfo;
                    SaveUser(user, userInfo, true);
                }
            }
        }

        /// <summary>
        /// Remove the user i.e. logs out the user of the current PC,
        /// next user GetUserInfo(user) call will need re-authentication.
        /// </summary>
        /// <param name="user"></param>
        public void RemoveUser(IUser user)
        {
            // Logged before validation, so even a rejected call leaves a log line.
            Logger.Log($"[UserIdentityManager.RemoveUser] Remove user {user}.");

            ThrowOnInvalidUser(user);
            var upn = UpnFor(user);

            lock (GetUserLock(upn))
            {
                _cachedUsers.TryRemove(upn, out _);
                // Only the new storage is erased; a legacy entry for the user, if one is still
                // present, is left in place.
                DeleteUser(user, true);
            }
        }

        /// <summary>
        /// User identity was added in cache or cloud
        /// </summary>
        public event EventHandler<IdentityAddedEventArgs> IdentityAdded = (a, b) => { };

        /// <summary>
        /// User identity was removed whether by user logout or admin action or server
        /// </summary>
        public event EventHandler<IdentityRemovedEventArgs> IdentityRemoved = (a, b) => { };

        /// <summary>
        /// User identity validation started - either locally or against cloud
        /// </summary>
        public event EventHandler<IdentityValidatingEventArgs> IdentityValidating = (a, b) => { };

        /// <summary>
        /// Throws if user does not match our expectation
        /// </summary>
        /// <param name="user"></param>
        private static void ThrowOnInvalidUser(IUser? user)
        {
            if (string.IsNullOrEmpty(user?.Name))
            {
                throw new ArgumentException("user must have a valid Name");
            }

            // A missing NormalizedDomain is only logged, and the call continues.
            if (string.IsNullOrEmpty(user?.NormalizedDomain))
            {
                Logger.Log($"[UserIdentityManager.ThrowOnInvalidUser] Warning: NormalizedDomain not set. User:{user}");
            }
        }

        /// <summary>
        /// Throws if userInfo does not match our expectation
        /// </summary>
        /// <param name="userInfo"></param>
        private static void ThrowOnInvalidUserInfo(UserInfo? userInfo)
        {
            if (string.IsNullOrEmpty(userInfo?.Id))
            {
                throw new ArgumentException("userInfo must have a valid Id");
            }
        }

        private static string MigrateLegacyKey(string key)
        {
            if (key.StartsWith("guid:") || key.StartsWith("sn:"))
            {
                // original domain name lost, use machine name instead, where it matters
                // only user name used
                var name = key.Split(new[] { '\\' }, 2).Last();
                return Environment.MachineName + @"\" + name;
            }

            return key;
        }

        /// <summary>
        /// Stored per-user records are not deleted here. After the cache is cleared, a later
        /// GetUserInfo reloads them, and the auth-type checks decide whether they survive.
        /// </summary>
        private void RemoveAllUsers()
        {
            _cachedUsers.Clear();

            // The file is rewritten only when there was something to drop.
            if (_legacyUsers.Any())
            {
                _legacyUsers.Clear();

                SaveLegacyUsersNoThrow();
            }

            Logger.Log("[UserIdentityManager.RemoveAllUsers] Removed all users");
        }

        public static string LegacyKeyFor(IUser user)
        {
            return $@"{user.Domain ?? Environment.MachineName}\{user.Name}";
        }

        private static string UpnFor(IUser user)
        {
            return user.UpnKey();
        }

        private void SecureReleaseSettingsChanged(object sender, SettingsChangedEventArgs settings)
        {
            if (settings.OldSettings == null)
            {
                // This isn't a change, it's the initial settings load
                return;
            }

            SecureReleaseSettings oldSr = settings.OldSettings.SecureReleaseSettings;
            SecureReleaseSettings newSr = settings.NewSettings.SecureReleaseSettings;

            // Only the provider and the email-authentication flag count, and null settings on both
            // sides compare equal; any difference clears every user.
            if (oldSr?.AuthenticationProvider == newSr?.AuthenticationProvider && oldSr?.EmailAuthenticationEnabled == newSr?.EmailAuthenticationEnabled)
            {
                // no change
                return;
            }

            Logger.Log("[UserIdentityManager.SecureReleaseSettingsChanged] Secure Release Setting has been changed and Authentication provider was changed...");

            // Authentication provider has changed, remove existing user
            // Need to re-authenticate even user already persisted and OK to use
            RemoveAllUsers();
        }

        /// <summary>
        /// Returns the stored record, or null when none exists. With dontThrow, every failure is
        /// logged and also yields null; otherwise it propagates.
        /// </summary>
        private UserInfo LoadUser(IUser user, bool dontThrow = false)
        {
            try
            {
                var data = _userScopeStorage.Read(user.Name, user.Domain, UserStoragePath);

                if (data == null)
                    return null;

                try
                {
                    // Decrypted with the site key and the UPN key, the same pair SaveUser encrypts
                    // with.
                    var bytes = SecurityUtil.UserDataDecrypt(_sppIdentity.SiteKey, UpnFor(user), data);
                    var userInfo = JsonConvert.DeserializeObject<UserInfo>(Encoding.UTF8.GetString(bytes));
                    // A payload of JSON null deserializes to null and is turned into an error
                    // here. The inner catch does not take it, so only the dontThrow catch can
                    // absorb it.
                    if (userInfo == null)
                        throw new InvalidOperationException("null UserInfo");

                    // Records without a name or domain get the live user's values.
                    userInfo.Name ??= user.Name;
                    userInfo.Domain ??= user.Domain;

                    return userInfo;
                }
                catch (CryptographicException)
                {
                    // Prior to 4.2 encryption key derived from 'name@domain'
                    var bytes = SecurityUtil.UserDataDecrypt(_sppIdentity.SiteKey, $@"{user.Name}@{user.Domain ?? Environment.MachineName}", data);
                    // Result of the name@domain fallback. Unlike the first path, Name and Domain
                    // are not filled in, and a JSON null comes back as null.
                    return JsonConvert.DeserializeObject<UserInfo>(Encoding.UTF8.GetString(bytes));
                }
            }
            catch (Exception ex) when (dontThrow)
            {
                Logger.LogError("[UserIdentityManager.LoadUser] Exception: {0}", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Serializes the record to UTF-8 JSON, encrypts it with the site key and the UPN key, and
        /// writes it under UserStoragePath. With dontThrow, failures are logged and swallowed;
        /// otherwise they are rethrown.
        /// </summary>
        private void SaveUser(IUser user, UserInfo userInfo, bool dontThrow = false)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(userInfo));
                var data = SecurityUtil.UserDataEncrypt(_sppIdentity.SiteKey, UpnFor(user), bytes);

                _userScopeStorage.Write(user.Name, user.Domain, UserStoragePath, data);
            }
            catch (Exception ex)
            {
                if (dontThrow)
                {
                    Logger.Log("[UserIdentityManager.SaveUser] Unable to save user. {0}", ex.Message);
                    return;
                }

                throw;
            }
        }

        private void DeleteUser(IUser user, bool dontThrow = false)
        {
            try
            {
                _userScopeStorage.Delete(user.Name, user.Domain, UserStoragePath);

                // Raised only after the storage delete returns without throwing; with dontThrow,
                // an exception from a handler is swallowed too.
                IdentityRemoved(this, new IdentityRemovedEventArgs(user));
            }
            catch (Exception ex) when (dontThrow)
            {
                Logger.Log("[UserIdentityManager.DeleteUser] Warning - failed to delete user, reason was: {0}", ex.Message);
            }
        }

        private void SaveLegacyUsersNoThrow()
        {
            SaveLegacyUsersNoThrow(_legacyPersistFile, _legacyUsers);
        }

        /// <summary>
        /// Under contention GetOrAdd may build a spare object, but every caller gets the one stored
        /// for the key.
        /// </summary>
        private object GetUserLock(string key)
        {
            return _userLocks.GetOrAdd(key, _ => new object());
        }

        /// <summary>
        /// Writes the whole map as protected JSON. The static lock serializes file access across
        /// all instances, and any error, including a serialization one, is only logged.
        /// </summary>
        internal static void SaveLegacyUsersNoThrow(string filename, ConcurrentDictionary<string, UserInfo> users)
        {
            try
            {
                var bytes = SecurityUtil.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(users)));

                lock (FileLockObj)
                {
                    // Creates the folder if needed so the first save works when it does not exist
                    // yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(filename) ?? throw new InvalidOperationException("null Directory"));
                    File.WriteAllBytes(filename, bytes);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[UserIdentityManager.SaveLegacyUsersNoThrow] Exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns null for a missing file or any read, unprotect or parse failure, so callers have
        /// to handle null.
        /// </summary>
        internal static ConcurrentDictionary<string, UserInfo> LoadUsersNoThrow(string filename)
        {
            try
            {
                if (!File.Exists(filename))
                {
                    return null;
                }

                byte[] bytes;
                lock (FileLockObj)
                {
                    bytes = File.ReadAllBytes(filename);
                }

                return JsonConvert.DeserializeObject<ConcurrentDictionary<string, UserInfo>>(
                    Encoding.UTF8.GetString(
                        SecurityUtil.Unprotect(bytes)
                    )
                );
            }
            catch (Exception ex)
            {
                Logger.LogError("[UserIdentityManager.LoadUsersNoThrow] Exception: {0}", ex.Message);
            }

            return null;
        }
    }
}
