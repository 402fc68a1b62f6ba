using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading.Tasks;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Common;
using Newtonsoft.Json.Linq;

namespace ElteLix.SecurePullPrint.Service.OpenId
{
  // Should be a singleton
  public class UserTokenManager : IUserTokenManager, IDisposable
  {
    /// <summary>
    /// Cached tokens keyed by "Domain\Name", case-insensitive, so "CORP\Bob" and "corp\bob" share
    /// one entry; IdentityRemoved evicts the entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Token> _tokens =
      new ConcurrentDictionary<string, Token>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One pending interactive login per user key; concurrent callers for the same user await the
    /// same completion source instead of launching a second sign-in.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<object>> _pendingLoginTasks =
      new ConcurrentDictionary<string, TaskCompletionSource<object>>(StringComparer.OrdinalIgnoreCase);

    private readonly IUserIdentityManager _userIdentityManager;

    private readonly ISettingsManager _settingsManager;

    private readonly IOAuth2Client _oAuth2Client;

    private readonly Action<IUser> _startInteractiveLogon;

    private readonly ICloudApiGateway _cloudApiGateway;

    private const int InteractiveLogonTimeoutInMinutes = 15;

    public UserTokenManager(IUserIdentityManager userIdentityManager,
                            ISettingsManager settingsManager,
                            IOAuth2Client oAuth2Cient,
                            ICloudApiGateway cloudApiGateway = null,
                            Action<IUser> startInteractiveLogon = null)
    {
      _userIdentityManager = userIdentityManager ?? throw new ArgumentNullException(nameof(userIdentityManager));
      _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
      _oAuth2Client = oAuth2Cient ?? throw new ArgumentNullException(nameof(oAuth2Cient));
      _startInteractiveLogon = startInteractiveLogon ?? InteractiveLogon_DefaultAction;
      // The gateway defaults to null in the signature, yet a null value still throws here, so
      // callers must always pass one.
      _cloudApiGateway = cloudApiGateway ?? throw new ArgumentNullException(nameof(cloudApiGateway));

      // Subscribe for UserIdentityPage additions and removals.
      _userIdentityManager.IdentityAdded += OnUserIdentityManager_IdentityAdded;
      _userIdentityManager.IdentityRemoved += OnUserIdentityManager_IdentityRemoved;
    }

    public async Task<string> GetExistingUserAccessTokenAsync(IUser user)
    {
      var key = KeyFor(user);
      Token token = null;

      var secureReleaseSettings = _settingsManager.Settings?.SecureReleaseSettings;

      Logger.Log("[UserTokenManager.GetExistingUserAccessTokenAsync] Getting token for {0}...", key);

      // A cache miss never triggers interactive sign-in here; a user without a stored refresh
      // token fails with an exception instead.
      if (!_tokens.TryGetValue(key, out token))
      {
        var userInfo = _userIdentityManager.GetUserInfo(user);
        if (userInfo == null)
        {
          throw new Exception("User not found");
        }

        if (string.IsNullOrEmpty(userInfo.RefreshToken))
        {
          throw new Exception("Failed to acquire user's access token. Refresh token missing");
        }

        token = FromRefreshToken(userInfo.RefreshToken);
      }

      if (token.AccessToken == null || token.ShouldRefresh())
      {
        Logger.Log("[UserTokenManager.GetExistingUserAccessTokenAsync] Requesting an access token from server... User='{0}'", user.Name);

        // The cache is overwritten before the null check, so a revoked token briefly sits as null
        // in the dictionary until the TryRemove below.
        _tokens[key] = token = await this.GetAccessToken(token.RefreshToken);

        // Passing null here stores the revocation in the identity store, so the next
        // GetUserAccessTokenAsync goes to interactive sign-in.
        _userIdentityManager.SetRefreshToken(user, token?.RefreshToken);

        if (token == null)
        {
          Logger.Log("[UserTokenManager.GetExistingUserAccessTokenAsync] User token has been revoked by the server. User='{0}'", user.Name);

          _tokens.TryRemove(key, out Token _);
        }
      }

      return token?.AccessToken ?? throw new Exception("Failed to acquire existing user's access token.");
    }

    public async Task<string> GetUserAccessTokenAsync(IUser user)
    {
      var key = KeyFor(user);
      Token token = null;
      bool didInteractiveLogin = false;

      var secureReleaseSettings = _settingsManager.Settings?.SecureReleaseSettings;

      Logger.Log("[UserTokenManager.GetUserAccessTokenAsync] Getting token for {0}...", key);

      if (!_tokens.TryGetValue(key, out token))
      {
        // Could not find token for the user. Look into local identity store in case
        // the user is an existing user without a token in memory.
        var userInfo = _userIdentityManager.GetUserInfo(user);
        // A stored user without a refresh token is treated like an unknown user and sent through
        // interactive sign-in.
        if (userInfo == null || string.IsNullOrEmpty(userInfo.RefreshToken))
        {
          Logger.Log("[UserTokenManager.GetUserAccessTokenAsync] Waiting for interative open id login...");

          await InteractiveOpenIdLoginAsync(user);
          didInteractiveLogin = true;
        }

        // Reread after sign-in because the sign-in flow writes the identity through the identity
        // manager, not through this class.
        userInfo = _userIdentityManager.GetUserInfo(user);
        if (userInfo == null)
        {
          throw new Exception("Interactive login did not return a user token.");
        }

        // Only a refresh token is known at this point; AccessToken is null, so the refresh block
        // below always runs on this path.
        _tokens[key] = token = FromRefreshToken(userInfo.RefreshToken);
      }

      // Refresh the access token if we don't have valid one.
      if (token.AccessToken == null || token.ShouldRefresh())
      {
        Logger.Log("[UserTokenManager.GetUserAccessTokenAsync] Requesting an access token from server... User='{0}'", user.Name);

        // We could still refresh the token. We know that the first token was null. The second
        // token will either be null or have a value for RefreshToken property.
        _tokens[key] = token = await this.GetAccessToken(token.RefreshToken);

        // Put refresh token back to OS' identity store
        _userIdentityManager.SetRefreshToken(user, token?.RefreshToken);

        if (token == null)
        {
          Logger.Log("[UserTokenManager.GetUserAccessTokenAsync] User token has been revoked by the server. User='{0}'", user.Name);
          _tokens.TryRemove(key, out Token _);

          // Stops the recursion: a token revoked straight after a fresh sign-in would otherwise
          // loop into sign-in again and again.
          if (didInteractiveLogin)
          {
            // We just been through interactive logon and the token came back invalid.
            Logger.Log("[UserTokenManager.GetUserAccessTokenAsync] User token been revoked (right after interactive logon). User='{0}'", user.Name);
            throw new Exception("User token has been revoked.");
          }

          // User token has been revoked. Try again.
          Logger.Log("[UserTokenManager.GetUserAccessTokenAsync] Will trigger an interactive login. User='{0}'", user.Name);

          // User token will be null after this so we will go back to interactive login then try to get a fresh token again.
          return await this.GetUserAccessTokenAsync(user);
        }
      }

      return token.AccessToken ?? throw new Exception("Failed to acquire user's access token.");
    }

    public UserInfo UserLogin(IUser user, string username, string password)
    {
      var userInfo = _userIdentityManager.GetUserInfo(user);
      // A user with no stored identity, or with another email, gets null; the email comparison is
      // ordinal and case-sensitive.
      if (userInfo?.Email != username)
      {
        // This is an invalid username, because the logged-in user is not allowed to switch to another.
        return null;
      }

      var p = Obfuscation.AssembleEmailPinHash(username, password);
      
      try
      {
        var auth = _cloudApiGateway.EmailLogin(user, username, p);
        var userId = Obfuscation.GetUserReferenceIdFromToken(auth.IdentityToken);
        if (userId != null)
        {
          _userIdentityManager.SetUserInfo(user, new UserInfo { Id = userId, Email = username, RefreshToken = auth.RefreshToken });
        }
        // When no user id could be read from the identity token, this returns whatever was already
        // stored rather than the new login result.
        return _userIdentityManager.GetUserInfo(user); // The refresh_token could be null if the email address \ password combination doesn't match?
      }
      catch (Exception ex)
      {
        var webException = ex as WebException ?? ex.InnerException as WebException;
        // A 401, direct or wrapped in InnerException, means unknown email and PIN; an empty
        // UserInfo is returned so callers can tell it apart from null, which means a username
        // mismatch.
        if ((webException?.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
        {
          // This is a non-error, even if we received status code 401, because the user simply entered an email address and pair combination
          // that could not be found.
          Logger.Log("[UserTokenManager.UserLogin] Exception: {0}", ex.Message);
          return new UserInfo() ;
        }
        throw;
      }
    }

    public void Dispose()
    {
      _userIdentityManager.IdentityAdded -= OnUserIdentityManager_IdentityAdded;
      _userIdentityManager.IdentityRemoved -= OnUserIdentityManager_IdentityRemoved;
    }

    private async Task<Token> GetAccessToken(string refreshToken)
    {
      // OIDC refreshes through the OAuth2 client, whose exceptions propagate; every other provider
      // goes through the cloud gateway, where an HTTP client error is logged and treated as revocation
      // (null), while network and server errors propagate.
      if (_settingsManager.Settings.SecureReleaseSettings.AuthenticationProvider == AuthenticationProvider.OIDC)
      {
        return await _oAuth2Client.GenerateAccessTokenAsync(refreshToken);
      }

      try
      {
        var token = _cloudApiGateway.IppAccessToken(refreshToken);
        return token == null
          ? null
          : new Token(token?.AccessToken, token?.TokenType, token?.ExpiresIn ?? 0L, token?.RefreshToken);
      }
      catch (Exception ex)
      {
        Logger.LogError("[UserTokenManager.GetEmailAuthAccessToken] Error:{0}",ex.StackTrace);
        var webException = ex as WebException ?? ex.InnerException as WebException;
        var response = webException?.Response as HttpWebResponse;
        if (response == null || (int)response.StatusCode >= 500)
        {
          throw;
        }
        return null;
      }
    }

    private void OnUserIdentityManager_IdentityAdded(object sender, IdentityAddedEventArgs e)
    {
      var userKey = KeyFor(e.User);
      // Completes a waiting InteractiveOpenIdLoginAsync once the sign-in flow has added the user's
      // identity; additions with no pending login are ignored.
      if (_pendingLoginTasks.TryGetValue(userKey, out var taskSrc))
      {
        // Signal the completion of interactive login task
        taskSrc.TrySetResult(null);
      }
    }

    private void OnUserIdentityManager_IdentityRemoved(object sender, IdentityRemovedEventArgs e)
    {
      _tokens.TryRemove(KeyFor(e.User), out Token _);
    }

    private static string KeyFor(IUser user)
    {
      // Keep it consistent with the way user identity store is implemented
      return $"{user.Domain}\\{user.Name}";
    }

    private Token FromRefreshToken(string refreshToken)
    {
      var token = new Token(accessToken: null, tokenType: "refresh_token", expiresIn: 0, refreshToken: refreshToken);
      return token;
    }

    private async Task InteractiveOpenIdLoginAsync(
      IUser user)
    {
      var userKey = KeyFor(user);
      TaskCompletionSource<object> taskSrc = null;
      // A check followed by AddOrUpdate with (k, v) => v keeps an existing completion source if
      // another caller raced in between, so both wait on the same task.
      if (_pendingLoginTasks.TryGetValue(userKey, out taskSrc))
      {
        Logger.LogVerbose("[UserTokenManager.InteractiveOpenIdLoginAsync] There is already an on-going interative logon for {0}.", user.Name);
      }
      else
      {
        taskSrc = _pendingLoginTasks.AddOrUpdate(userKey, new TaskCompletionSource<object>(),
          (k, v) => v);
      }

      // The sign-in action is started even when a login is already pending, so each concurrent
      // caller can open the setup app again.
      try
      {
        Logger.LogVerbose("[UserTokenManager.InteractiveOpenIdLoginAsync] Starting interative logon for {0}.", user.Name);

        // Start interactive logon
        _startInteractiveLogon(user);

        var loginTask = taskSrc.Task;

        // Wait for the interactive logon timeout
        var completedTask = await Task.WhenAny(loginTask, Task.Delay(TimeSpan.FromMinutes(InteractiveLogonTimeoutInMinutes)));
        if (completedTask != loginTask)
        {
          Logger.Log("[UserTokenManager.InteractiveOpenIdLoginAsync] Timed out waiting for interactive logon. User={0}.", user.Name);
          throw new Exception("Timed out waiting for interactive logon.");
        }

        Logger.Log("[UserTokenManager.InteractiveOpenIdLoginAsync] Done interactive logon. User={0}.", user.Name);
      }
      finally
      {
        // The first waiter to finish removes the entry for every waiter; a later call then starts
        // a fresh login.
        _pendingLoginTasks.TryRemove(userKey, out TaskCompletionSource<object> _);
      }
    }

    private void InteractiveLogon_DefaultAction(IUser user)
    {
      var userObj = user as Evritro.Mps.SecurePullPrint.Interfaces.User
        ?? UserFactory.UserFrom(user.Name, user.Domain);

      int sessionId = ServiceLocator.Users.FindUserSession(userObj);
      // Zero or a negative value means the user has no interactive session to show sign-in in.
      if (sessionId <= 0)
      {
        throw new Exception($"Cannot find session for user '{user.Name}'");
      }

      ServiceLocator.Users.StartElectronApp(sessionId, "SetupGuide", "--started-by-spooler");
    }
  }
}
