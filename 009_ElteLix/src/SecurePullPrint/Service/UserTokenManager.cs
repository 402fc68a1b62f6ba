using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ElteLix.AssetManagement;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Common;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Implementation to attain valid access token for printing user.
    /// </summary>
    /// <seealso cref="ElteLix.SecurePullPrint.Service.IUserTokenManager" />
    /// <seealso cref="System.IDisposable" />
    public class UserTokenManager : IUserTokenManager, IDisposable
    {
        private readonly IUserIdentityManager _userIdentityManager;
        private readonly ISettingsManager _settingsManager;
        private readonly OpenId.IOAuth2Client _oAuth2Client;
        private readonly Action<IUser> _startInteractiveLogon;
        /// <summary>
        /// Keys are user UPN keys compared case-insensitively, so the same user in different casing
        /// shares one cached token and one pending login.
        /// </summary>
        private readonly ConcurrentDictionary<string, Token> _tokens = new ConcurrentDictionary<string, Token>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, TaskCompletionSource<object>> _pendingLoginTasks = new ConcurrentDictionary<string, TaskCompletionSource<object>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by refresh token with ordinal comparison, so concurrent renewals of the same
        /// refresh token share one server request instead of each spending it.
        /// </summary>
        private readonly ConcurrentDictionary<string, TokenRenewTask> _recentTokenRenewTasks = new ConcurrentDictionary<string, TokenRenewTask>();
        private readonly ICloudApiGateway _cloudApiGateway;
        private readonly IOfflineModeDetector _offlineModeDetector;
        /// <summary>
        /// Upper bound on waiting for a user to finish the sign-in screen; after this the waiting
        /// caller gets an exception rather than hanging.
        /// </summary>
        private const int InteractiveLogonTimeoutInMinutes = 15;

        /// <summary>
        /// Initializes a new instance of the <see cref="UserTokenManager" /> class.
        /// </summary>
        /// <param name="userIdentityManager">The user identity manager.</param>
        /// <param name="settingsManager">The application settings manager.</param>
        /// <param name="oAuth2Client">The o authentication 2 client.</param>
        /// <param name="cloudApiGateway">The cloud API gateway.</param>
        /// <param name="offlineModeDetector">The offline mode detector.</param>
        public UserTokenManager(IUserIdentityManager userIdentityManager, ISettingsManager settingsManager, OpenId.IOAuth2Client oAuth2Client,
            ICloudApiGateway cloudApiGateway, IOfflineModeDetector offlineModeDetector, Action<IUser> startInteractiveLogon = null)
        {
            _userIdentityManager = userIdentityManager ?? throw new ArgumentNullException(nameof(userIdentityManager));
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            _oAuth2Client = oAuth2Client ?? throw new ArgumentNullException(nameof(oAuth2Client));
            // With no callback supplied, the sign-in UI is launched in the user's own session by
            // the default action.
            _startInteractiveLogon = startInteractiveLogon ?? InteractiveLogon_DefaultAction;
            _cloudApiGateway = cloudApiGateway ?? throw new ArgumentNullException(nameof(cloudApiGateway));
            _offlineModeDetector = offlineModeDetector ?? throw new ArgumentNullException(nameof(offlineModeDetector));

            // Event subscriptions tie this instance's lifetime to the gateway and identity
            // manager; each one needs a matching unsubscribe in Dispose.
            _cloudApiGateway.UserTokenError += OnCloudApiGateway_UserTokenError;

            _userIdentityManager.IdentityAdded += OnUserIdentityManager_IdentityAdded;
            _userIdentityManager.IdentityRemoved += OnUserIdentityManager_IdentityRemoved;
            _userIdentityManager.IdentityValidating += OnUserIdentityManager_IdentityValidating;
        }

        /// <summary>
        /// Gets the user identity manager.
        /// </summary>
        public IUserIdentityManager UserIdentityManager => _userIdentityManager;

        /// <summary>
        /// Login the user via OpenID.
        /// </summary>
        /// <param name="user">The user to login.</param>
        /// <param name="authCode">The authentication code.</param>
        /// <param name="redirectUri">The redirect URI.</param>
        /// <returns>
        ///   <b>true</b> if login is successful, otherwise <b>false</b>.
        /// </returns>
        public async Task<bool> OpenIdUserLoginAsync(IUser user, string authCode, string authCodeVerifier, string redirectUri)
        {
            var token = await _oAuth2Client.GetAccessTokenAsync(authCode, authCodeVerifier, redirectUri);
            if (token == null)
                return false;

            UserInfo userInfo = await _oAuth2Client.GetUserInfoAsync(token.AccessToken);

            var emailParts = userInfo.Email?.Split('@');
            if ((emailParts?.Length ?? 0) < 2)
            {
                Logger.LogError($"Expected email claim '{userInfo.Email}' to be an email address.");
                return false;
            }

            // The token is cached before user info is stored, so the IdentityAdded signal that may
            // follow SetUserInfo sees a usable token.
            _tokens[KeyFor(user)] = token;

            userInfo.RefreshToken = token.RefreshToken;
            userInfo.AuthenticationType = AuthenticationType.Cloud;
            _userIdentityManager.SetUserInfo(user, userInfo);

            // To enable divert-to-desktop, need to register the 
            // current user with cloud report service.
            try
            {
                // Reporting registration needs exactly two parts; an address with more than one
                // '@' still logs in but is not registered.
                if (emailParts != null && emailParts.Length == 2)
                {
                    _cloudApiGateway.UpdateReportingUser(token.AccessToken, emailParts[0], emailParts[1]);
                }
            }
            catch (Exception ex)
            {
                // A reporting failure is logged and swallowed because the sign-in itself has
                // already succeeded.
                Logger.LogError($"There was an error in updating reporting user, exception was {ex}");
            }

            return true;
        }

        /// <summary>
        /// Gets the user's access token.
        /// If token is not existing or expired/expiring, user must login again.
        /// </summary>
        /// <param name="user">The user to get his token.</param>
        /// <param name="force">True to force token check/renewal.
        /// Normally just check or get the cached token.</param>
        /// <returns>
        /// A string representing a user's access token.
        /// </returns>
        public async Task<string> GetExistingUserAccessTokenAsync(IUser user, bool force = false)
        {
            var key = KeyFor(user);

            Logger.Log($"[UserTokenManager.GetExistingUserAccessTokenAsync] Getting token for user {user} key {key} force {force}...");

            // Check if we have a cached token not considering it as expired and it is from the same user.
            if (!_tokens.TryGetValue(key, out var token) || token == null)
            {
                // With no cached token, the stored refresh token is the only way to build one; no
                // user info means the user has never signed in here.
                var userInfo = _userIdentityManager.GetUserInfo(user);
                if (userInfo == null)
                    return null;

                if (string.IsNullOrEmpty(userInfo.RefreshToken))
                {
                    if (_settingsManager.LastKnownGood.SecureReleaseSettings?.AuthenticationType == AuthenticationType.ActiveDirectory)
                    {
                        Logger.Log($"[UserTokenManager.GetExistingUserAccessTokenAsync] Warning: AD user has not acquired a refresh token.");
                    }
                    else
                    {
                        // Unexpected condition. We could throw user to login again,
                        // but then the access token would still be lost.
                        // Show error for troubleshooting.
                        Logger.LogError($"[UserTokenManager.GetExistingUserAccessTokenAsync] Refresh token missing for user '{user}'");
                    }
                    return null;
                }

                // The placeholder token has no access token, so the check below always sends it to
                // the server for renewal.
                token = FromRefreshToken(userInfo.RefreshToken);
            }

            Logger.Log($"[UserTokenManager.GetExistingUserAccessTokenAsync] Got cached access token expire on {token.ExpireDateTime.ToLocalTime():G}, duration {token.ExpiresIn} secs");

            // An access token is returned from cache only when it is present and not close to
            // expiry, and no forced check was asked for.
            if (!force && token.AccessToken != null && !token.ShouldRefresh())
                return token.AccessToken;

            // The access token expired or close to expiry. Renew it.
            // The token should still store the refresh token.
            token = await RenewTokensFromServerAsync(user, token.RefreshToken);
            // A null result means renewal failed; the cached token and the stored identity have
            // already been removed.
            if (token == null)
                return null;

            return token.AccessToken ??
                   throw new Exception("Failed to acquire existing user's access token.");
        }

        /// <summary>
        /// Tries to pool a token.
        /// </summary>
        /// <param name="user">The user for the token.</param>
        /// <param name="token">The token.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">
        /// user
        /// or
        /// token
        /// </exception>
        public bool PoolToken(IUser user, Token token)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            if (token == null)
                throw new ArgumentNullException(nameof(token));

            // Both tokens are required: without the access token there is nothing to use, and
            // without the refresh token it could not be renewed later.
            if (string.IsNullOrEmpty(token.AccessToken) || string.IsNullOrEmpty(token.RefreshToken))
                return false;

            _tokens[UserTokenManager.KeyFor(user)] = token;
            return true;
        }

        /// <summary>
        /// Gets the user's access token.
        /// If token is not existing or expired/expiring, user must login
        /// </summary>
        /// <param name="user">The user to get his token.</param>
        /// <param name="force">True to force token check/renewal.
        /// Normally just check or get the cached token.</param>
        /// <returns>
        /// A string representing a user's access token.
        /// </returns>
        public async Task<string> GetUserAccessTokenAsync(IUser user, bool force = false)
        {
            var existingUserToken = await GetExistingUserAccessTokenAsync(user, force);
            if (existingUserToken != null)
            {
                // A valid token is still rejected when PIN login is on and the user has no PIN,
                // because the sign-in screen must run so a PIN can be set.
                if (PinUserHasNoPin(user))
                    Logger.Log($"[UserTokenManager.GetUserAccessTokenAsync] PinUserHasNoPin. Need re-login ...");
                else
                    return existingUserToken;
            }

            // Need to login for a valid token.

            Logger.Log($"[UserTokenManager.GetUserAccessTokenAsync] starting interactive Login ...");
            // Returns only after the identity manager signals that this user was added, or throws
            // on timeout.
            await InteractiveOpenIdLoginAsync(user);

            var userInfo = _userIdentityManager.GetUserInfo(user) ??
                           throw new InvalidOperationException("Interactive login did not return a user token.");
            var token = FromRefreshToken(userInfo.RefreshToken);

            // The refresh token written by the interactive sign-in is exchanged at once for a
            // fresh access token and cached.
            token = await RenewTokensFromServerAsync(user, token.RefreshToken);
            return token?.AccessToken ??
                   throw new InvalidOperationException("Failed to get user's access token.");
        }

        /// <summary>
        /// Pin login flow
        /// </summary>
        public UserInfo UserLogin(IUser user, string username, string password)
        {    
            // PIN login only re-authenticates a user already known with the same email; the
            // comparison is exact and case-sensitive.
            var existingUserInfo = _userIdentityManager.GetUserInfo(user);
            // there is no need to continue if this is a new user
            // or if the user is logging as a different user
            if (existingUserInfo?.Email != username)
                return null;

            var challenge = Obfuscation.AssembleEmailPinHash(username, password);
            
            try
            {
                var loginResult = _cloudApiGateway.EmailLogin(user, username, challenge);
                var userId = Obfuscation.TryGetUserReferenceIdFromToken(loginResult.IdentityToken);
                // The user info is replaced only when the identity token yields a user id;
                // otherwise the previously stored info is returned unchanged.
                if (userId != null)
                {
                    // A missing expiry becomes 0 seconds, which makes the token due for refresh
                    // straight away.
                    var token = new Token(loginResult.AccessToken, loginResult.TokenType, loginResult.ExpiresIn ?? 0, loginResult.RefreshToken);
                    _tokens[KeyFor(user)] = token;

                    var updateUserInfo = new UserInfo
                    {
                        Id = userId,
                        Email = username,
                        RefreshToken = loginResult.RefreshToken
                    };
                
                    _userIdentityManager.SetUserInfo(user, updateUserInfo);
                }
                
                return _userIdentityManager.GetUserInfo(user);
            }
            catch (Exception e)
            {
                // A 401 may arrive either directly or wrapped as the inner exception.
                var response = (e as WebException) ?? (e.InnerException as WebException);
                if ((response?.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Logger.Log("[UserTokenManager.UserLogin] Exception: {0}", e.Message);
                    // A wrong email or PIN returns an empty UserInfo rather than null, so callers
                    // can tell a rejected PIN apart from an unknown user.
                    return new UserInfo();
                }
                
                // Errors other than 401 are passed on to the caller unchanged.
                throw;
            }
        }
        
        private bool PinUserHasNoPin(IUser user)
        {
            var retVal = false;
            var srs = _settingsManager.Settings.SecureReleaseSettings;

            // PIN rules never apply to Active Directory sign-in.
            if (srs?.AuthenticationType == AuthenticationType.ActiveDirectory)
            {
                return false;
            }

            // No extra requirement until we tell this device how to do PinCode login.
            if (srs?.PinCodeEnabled != true)
            {
                return false;
            }

            // A missing user info counts as having no PIN.
            if (_userIdentityManager.GetUserInfo(user)?.HasPin ?? false)
            {
                // This user already has a PIN code.
                return retVal;
            }

            // Expects to log in with PIN code.
            // But this user has no PIN code.
            // Token renew will fail. We must display the login page before that.
            Logger.Log($"[PinUserHasNoPin] Pin user has no pin set.");
            retVal = true;
            return retVal;
        }

        /// <summary>
        /// Releases all resource used by this class.
        /// </summary>
        /// <seealso cref="System.IDisposable" />
        public void Dispose()
        {
            // IdentityValidating and the gateway's UserTokenError stay subscribed after Dispose.
            _userIdentityManager.IdentityAdded -= OnUserIdentityManager_IdentityAdded;
            _userIdentityManager.IdentityRemoved -= OnUserIdentityManager_IdentityRemoved;
        }

        /// <summary>
        /// Renews the tokens from server used for the oAuth cloud service.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="refreshToken">The refresh token.</param>
        /// <returns></returns>
        private async Task<Token> RenewTokensFromServerAsync(IUser user, string refreshToken)
        {
            var token = await RenewTokensAsync(user, refreshToken);

            var key = KeyFor(user);
            if (token == null)
            {
                // A failed renewal means the refresh token is no longer usable, so the cached
                // token and the stored identity are both dropped and the next request must sign in
                // again.
                _tokens.TryRemove(key, out var _);
                _userIdentityManager.RemoveUser(user);
            }
            else
            {
                _tokens[key] = token;
                // The refresh token may rotate on each renewal, so the new one is stored for the
                // next renewal.
                _userIdentityManager.SetRefreshToken(user, token.RefreshToken);
            }

            return token;
        }

        private Task<Token> RenewTokensAsync(IUser user, string refreshToken)
        {
            Logger.Log($"[{nameof(UserTokenManager)}.{nameof(RenewTokensAsync)}] " +
                       $"Requesting an access token for user {user.Name} from server...");

            // Get recent task or create one.
            TrimRecentTokenRenewTasks();
            // The lock makes the lookup and the start of the request one step, so two callers with
            // the same refresh token never start two requests.
            lock (_recentTokenRenewTasks)
                return _recentTokenRenewTasks.GetOrAdd(refreshToken,
                    rt => new TokenRenewTask
                        { RenewTime = DateTime.UtcNow, RenewTask = RenewTokensAsync(rt) }).RenewTask;
        }

        private void TrimRecentTokenRenewTasks()
        {
            // Capture all old tasks and remove them.
            foreach (var key in _recentTokenRenewTasks
                .Where(x => x.Value.ShouldRetire())
                .Select(x => x.Key)
                .ToList())
            {
                _recentTokenRenewTasks.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Renews the tokens from server used for the oAuth cloud service.
        /// </summary>
        /// <param name="refreshToken">The refresh token.</param>
        /// <returns></returns>
        private async Task<Token> RenewTokensAsync(string refreshToken)
        {
            // Yields so the server calls below do not run synchronously inside GetOrAdd while the
            // lock is held.
            await Task.Yield(); // Run async.

            Token token = null;

            // Active Directory refreshes through the OAuth client; every other provider goes
            // through the gateway. Neither path returning a token leaves the result null.
            if (_settingsManager.LastKnownGood.SecureReleaseSettings.AuthenticationProvider == AuthenticationProvider.ActiveDirectory)   
            {
                // Get new Active Directory user token with oAuth.
                token = await _oAuth2Client.GetAccessTokenAsync(refreshToken);
            }
            else if (_cloudApiGateway.IppAccessToken(refreshToken) is var ippToken && ippToken != null)
            {
                // Get new OpenID-like token for Pin/IPP users.
                token = new Token(ippToken.AccessToken, ippToken.TokenType, ippToken.ExpiresIn ?? 0, ippToken.RefreshToken);
            }

            Logger.Log($"[UserTokenManager.RenewTokensAsync] Got token from server " +
                       $"expire: {token?.ExpireDateTime:G}, in: {token?.ExpiresIn} secs");

            return token;
        }

        struct TokenRenewTask
        {
            public DateTime RenewTime;
            public Task<Token> RenewTask;
            static readonly TimeSpan RepeatAvoidanceThreshold = TimeSpan.FromSeconds(30);
            /// <summary>
            /// A renewal is shared for 30 seconds after it starts; a faulted one is dropped at the
            /// next trim so the following call retries at once.
            /// </summary>
            public bool ShouldRetire() => RenewTask.IsFaulted || DateTime.UtcNow - RenewTime > RepeatAvoidanceThreshold;
        }

        /// <summary>
        /// Handles the CloudApiGateway cloud service user token error event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="UserTokenErrorArgs"/> instance containing the event data.</param>
        private void OnCloudApiGateway_UserTokenError(object sender, UserTokenErrorArgs e)
        {
            string key = KeyFor(e.User);

            // Remove the cached token only if it does not refer to a new one.
            // Possible severe raise condition:
            // - PollerP begins print, issues CloudApiGateway call with expired accessToken-1
            // - SpoolerP renews accessToken-1 to accessToken-2
            // - PollerP gets 401 using accessToken-1
            // - PollerP attempts invalidate the expired accessToken-1
            // - We should exclude this from removing.
            if (_tokens.TryGetValue(key, out var token) && token.AccessToken == e.AccessToken)
            {
                _tokens.TryRemove(key, out _);
                Logger.Log($"[UserTokenManager.OnCloudApiGateway_UserTokenError] Remove access token for user '{e.User.Name}@{e.User.Domain}'. " +
                           $"{e.Exception.Error?.DeveloperMessage}");
            }
        }
        
        /// <summary>
        /// Called when user identity added.
        /// Use this event to setup task to wait for login.
        /// </summary>
        private void OnUserIdentityManager_IdentityAdded(object sender, IdentityAddedEventArgs e)
        {
            var key = KeyFor(e.User);
            // Completes any waiter in InteractiveOpenIdLoginAsync for this user; an identity added
            // with no login in progress is ignored.
            if (_pendingLoginTasks.TryGetValue(key, out var loginTask))
                loginTask.TrySetResult(null);
        }
        
        /// <summary>
        /// Triggers if user identity is removed.
        /// </summary>
        private void OnUserIdentityManager_IdentityRemoved(object sender, IdentityRemovedEventArgs e)
        {
            _tokens.TryRemove(KeyFor(e.User), out _);
        }

        /// <summary>
        /// Validate the identity with server first.
        /// Prevent manual editing of the registry.
        /// </summary>
        private void OnUserIdentityManager_IdentityValidating(object sender, IdentityValidatingEventArgs e)
        {
            Logger.Log($"[UserTokenManager.{nameof(OnUserIdentityManager_IdentityValidating)}] " +
                       $"Validating refresh token for user {e.User}");

            // Identity is's not cached, or important info changed.
            if (_tokens.TryGetValue(KeyFor(e.User), out var token) &&
                token.RefreshToken == e.RefreshToken &&
                !token.ShouldRefresh())
                return;

            // In offline mode the identity is accepted as it stands, because the server cannot be
            // reached.
            if (_offlineModeDetector.InOfflineMode)
            {
                Logger.Log($"[UserTokenManager.OnUserIdentityManager_IdentityValidating] OfflineMode detected. Skip further validation.");
                return;
            }

            // New login or the user's details have changed.
            // We don't expect a refresh to take too much time and we need to receive the new token.
            // Thus the sync over async.
            try
            {
                // Blocks until the result arrives because the event args must be set before the
                // handler returns; RenewTokensAsync yields first, so the blocking call does not
                // run the request inline.
                token = RenewTokensAsync(e.User, e.RefreshToken)
                            .GetAwaiter().GetResult();
                // A null result marks the identity revoked; on success the rotated refresh token
                // is passed back through the args.
                e.Revoked = token == null;
                e.RefreshToken = token?.RefreshToken ?? e.RefreshToken;
            }
            catch (Exception ex)
            {
                // An exception leaves Revoked unset and the refresh token unchanged.
                Logger.LogError(ex, $"[UserTokenManager.{nameof(OnUserIdentityManager_IdentityValidating)}]");
            }
        }

        static string KeyFor(IUser user) => user.UpnKey();

        Token FromRefreshToken(string refreshToken)
        {
            // A placeholder holding only the refresh token, with a zero lifetime, so it always
            // counts as due for renewal.
            return new Token(null, "refresh_token", 0, refreshToken);
        }

        /// <summary>
        /// Initiate an interactive login with OpenID flow for the specified user.
        /// Triggers the event to start interactive logon.
        /// Additionally keep track of the flow. (1) Wait for user identity manager
        /// event to signal the end of login flow. (2) Wait for reasonable time.
        /// (3) Throw exception to indicate timeout to ensure no deadlock.
        /// </summary>
        private async Task InteractiveOpenIdLoginAsync(IUser user)
        {
            string key = KeyFor(user);

            TaskCompletionSource<object> loginTask;
            if (_pendingLoginTasks.TryGetValue(key, out loginTask))
            {
                Logger.LogVerbose($"[{nameof(UserTokenManager)}.{nameof(InteractiveOpenIdLoginAsync)}] " +
                                  "There is already an on-going interactive logon for {0}.", user.Name);
            }
            else
            {
                // AddOrUpdate keeps any source another caller added at the same moment, so all
                // concurrent callers wait on one login.
                loginTask = _pendingLoginTasks.AddOrUpdate(key,
                    _ => new TaskCompletionSource<object>(), 
                    (_, v) => v);
            }

            try
            {
                Logger.LogVerbose($"[{nameof(UserTokenManager)}.{nameof(InteractiveOpenIdLoginAsync)}] " +
                                  "Starting interactive logon for {0}.", user.Name);

                // Trigger UI to start interactive login.
                _startInteractiveLogon(user);

                // Wait for version of login complete or time out.
                var timeout = Task.Delay(TimeSpan.FromMinutes(InteractiveLogonTimeoutInMinutes));
                // Each caller, including one that joined an existing login, launches the sign-in
                // UI again and then waits.
                var satisfiedTask = await Task.WhenAny(loginTask.Task, timeout);

                if (satisfiedTask != loginTask.Task)
                {
                    Logger.Log($"[{nameof(UserTokenManager)}.{nameof(InteractiveOpenIdLoginAsync)}] " +
                               "Timed out waiting for interactive logon. User={0}.", user.Name);
                    throw new Exception("Timed out waiting for interactive logon.");
                }

                Logger.Log($"[{nameof(UserTokenManager)}.{nameof(InteractiveOpenIdLoginAsync)}] " +
                           "Done interactive logon. User={0}.", user.Name);
            }
            finally
            {
                // The entry is removed whether the wait succeeds, times out or throws, so the next
                // request starts a fresh login.
                _pendingLoginTasks.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Default routine in starting interactive logon to
        /// let user interactively supply login information.
        /// We do not attempt to make the direct Focus meet user's priority.
        /// User can manually place the screen to foreground.
        /// We continually nags the user until login information supplied.
        /// It should be ok that we do not start a new one after
        /// timeout. App would time out independently an be startable at
        /// future time.
        /// </summary>
        private void InteractiveLogon_DefaultAction(IUser user)
        {
            var userObj = user as User ?? UserFactory.UserFrom(user.Name, user.Domain);
            int session = ServiceLocator.Users.FindUserSession(userObj.Name, userObj.Domain, userObj.IsLocal);
            // Session ids of 0 or below are treated as not found, so the UI is only started in a
            // real user session.
            if (session <= 0)
                throw new Exception($"Cannot find session for user '{user.Name}'");

            ServiceLocator.Users.StartPrintScoutUi(session, "--SetupGuide --started-by-spooler");
        }
    }
}
