/*
 * Builds the HTTP calls to an OpenID identity server: form-posted token requests for two grants,
 * and bearer-token calls for user info and the PIN code. Each call takes a new client from the
 * short-lived factory and disposes it together with its request and response. Both token grants go
 * through RequestTokenAsync, which adds the client id and the tenant hint. It turns an
 * invalid_grant answer into null and throws on any other failure, whereas the user info call
 * throws on every non-success status and the PIN call returns null only on 404.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Common;
using ElteLix.SecurePullPrint.Service.Communication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElteLix.SecurePullPrint.Service.OpenId
{
    /// <summary>
    /// Talks to the identity server at identitySts: connect/token (authorization_code and
    /// refresh_token grants, the customer passed as acr_values "tenant:{customerId}"),
    /// connect/userinfo and api/pincode, with the user's bearer token.
    /// </summary>
    public class OAuth2Client : IOAuth2Client
    {
        /// <summary>
        /// Sent as client_id with every token request.
        /// </summary>
        public const string ClientId = "print-scout";

        private readonly string _identitySts;
        private readonly string _customerId;
        private readonly IShortLivedHttpClientFactory _httpClientFactory;

        public OAuth2Client(string identitySts, string customerId, IShortLivedHttpClientFactory httpClientFactory)
        {
            // Trailing slashes are trimmed because every call appends a path that starts with a
            // slash, so "…/" plus "/connect/token" cannot double it.
            _identitySts = (identitySts ?? throw new ArgumentNullException(nameof(identitySts))).TrimEnd('/');
            // May be null or empty; then no acr_values tenant hint is added to token requests.
            _customerId = customerId;
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        }

        public Task<Token> GetAccessTokenAsync(string authCode, string authCodeVerifier, string redirectUri)
        {
            return RequestTokenAsync(new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", authCode },
                { "code_verifier", authCodeVerifier },
                { "redirect_uri", redirectUri }
            });
        }

        public Task<Token> GetAccessTokenAsync(string refreshToken)
        {
            return RequestTokenAsync(new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", refreshToken }
            });
        }

        public async Task<UserInfo> GetUserInfoAsync(string accessToken)
        {
            using (var client = _httpClientFactory.CreateHttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Get, _identitySts + "/connect/userinfo"))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using (var response = await client.SendAsync(request))
                {
                    // Any non-success status throws HttpRequestException here; unlike the token
                    // calls there is no null result.
                    response.EnsureSuccessStatusCode();
                    // A claim missing from the JSON comes out as a null string, since casting a
                    // null JToken to string gives null.
                    var claims = JObject.Parse(await response.Content.ReadAsStringAsync());
                    return new UserInfo
                    {
                        Id = (string)claims["sub"],
                        Email = (string)claims["email"],
                        Name = (string)claims["name"]
                    };
                }
            }
        }

        public async Task<PinCodeResponse> GetPinCodeAsync(string accessToken, bool createNew = false)
        {
            using (var client = _httpClientFactory.CreateHttpClient())
            using (var request = new HttpRequestMessage(createNew ? HttpMethod.Post : HttpMethod.Get, _identitySts + "/api/pincode"))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using (var response = await client.SendAsync(request))
                {
                    // Checked before EnsureSuccessStatusCode, which would otherwise throw for 404.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return null;
                    }

                    response.EnsureSuccessStatusCode();
                    return JsonConvert.DeserializeObject<PinCodeResponse>(await response.Content.ReadAsStringAsync());
                }
            }
        }

        /// <summary>
        /// An "invalid_grant" answer gives null; any other failure throws.
        /// </summary>
        private async Task<Token> RequestTokenAsync(Dictionary<string, string> form)
        {
            // Written into the caller's dictionary, so both grants carry the client id without
            // repeating it.
            form["client_id"] = ClientId;
            if (!string.IsNullOrEmpty(_customerId))
            {
                form["acr_values"] = "tenant:" + _customerId;
            }

            using (var client = _httpClientFactory.CreateHttpClient())
            using (var response = await client.PostAsync(_identitySts + "/connect/token", new FormUrlEncodedContent(form)))
            {
                // Read before the status check because both branches need the body: the error code
                // on failure, the token JSON on success.
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    // A body that is not JSON, or has no error field, gives null, which skips the
                    // invalid_grant case and throws with the raw body as message.
                    var error = TryGetError(body);
                    Logger.Log("[OAuth2Client.RequestTokenAsync] {0} grant answered {1} '{2}'", form["grant_type"], (int)response.StatusCode, error);
                    if (error == "invalid_grant")
                    {
                        return null;
                    }

                    // The status code is carried on the exception, so a caller can read it from
                    // StatusCode.
                    throw new HttpRequestException($"Token request failed: {(int)response.StatusCode} {error ?? body}", null, response.StatusCode);
                }

                return JsonConvert.DeserializeObject<Token>(body);
            }
        }

        private static string TryGetError(string body)
        {
            try
            {
                // A JSON body without an "error" field also gives null, through the cast of the
                // missing entry.
                return (string)JObject.Parse(body)["error"];
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
