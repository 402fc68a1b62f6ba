using System;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.Communication;

namespace ElteLix.SecurePullPrint.Service
{
  /// <summary>
  /// SSO client to get Auth code from SSO-Helper
  /// </summary>
  internal class SsoHelperClient : ISsoHelperClient
  {
    /// <summary>
    /// Request timeout is given in seconds; with the defaults, 20 polls one second apart wait about
    /// 20 seconds plus request time.
    /// </summary>
    private ISecurePullPrintIdentity _sppIdentity;
    private IWebProxyProvider _webProxyProvider;
    private bool _bypassCertificateValidation;
    private int _retries;
    private int _requestTimeout;

    /// <summary>
    /// Polling cooldown for auth code retries
    /// </summary>
    private const int RetryCooldown = 1000;

    public SsoHelperClient(ISecurePullPrintIdentity sppIdentity, 
      IWebProxyProvider webProxyProvider, 
      bool bypassCertificateValidation, 
      int retries = 20, 
      int requestTimeout = 100)
    {
      _sppIdentity = sppIdentity;
      _webProxyProvider = webProxyProvider;
      _bypassCertificateValidation = bypassCertificateValidation;
      _retries = retries;
      _requestTimeout = requestTimeout;
    }

    /// <summary>
    /// GetAuthCode from Provided authCodeUrl
    /// </summary>
    public string GetAuthCode(string authCodeUrl, string state)
    {
      var ssoClient = CreateSsoHelperService(authCodeUrl);

      // Try N times before giving up
      for (var i = 0; i < _retries; i++)
      {
        // One channel is reused for every poll.
        var code = ssoClient.GetAuthData(state).Code;
        // Only an empty or null code is logged as is; any real code is logged masked.
        Logger.Log($"[SsoHelperService.GetAuthCode] Got Auth code '{(string.IsNullOrEmpty(code) ? code : "****")}' after {i + 1} tries.");

        // Got an auth code?
        if (!string.IsNullOrEmpty(code))
          return code;

        // Wait a little
        System.Threading.Thread.Sleep(RetryCooldown);
      }

      // Give up
      return null;
    }

    /// <summary>
    /// The timeout is built with TimeSpan.FromSeconds, so the 100 default means 100 seconds.
    /// </summary>
    private ISsoHelperService CreateSsoHelperService(string authCodeUrl)
    {
        var channelManager = new ChannelManager<ISsoHelperService>(serviceUri: new Uri(authCodeUrl), 
            sppIdentity: _sppIdentity, 
            webProxyProvider: _webProxyProvider, 
            bypassCertificateValidation: _bypassCertificateValidation, 
            timeout: TimeSpan.FromSeconds(_requestTimeout));
        Logger.Log("[SsoHelperClient] Created channel Service Uri:{0}", authCodeUrl);
        // Create the service proxy client
        return channelManager.GetChannel();
    }
  }
}
