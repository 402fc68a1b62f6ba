using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Interfaces;
using ElteLix.SecurePullPrint.Service.WebHostSlim;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElteLix.SecurePullPrint.Service.Communication
{
    /// <summary>
    /// The client side of a channel made by ChannelManager. Path and query variables come from the
    /// arguments of the same name ({customerId} / {machineId} without such an argument from the
    /// identity); the one remaining argument is the body (a Stream as is, anything else as JSON).
    /// An HTTP error answer throws MpsWebException, a connection failure or timeout WebException.
    /// </summary>
    public class ChannelProxy : DispatchProxy
    {
        public const string AuthorizationScheme = "MpsAgent";

        private Type _contract;
        private Uri _serviceUri;
        private ISecurePullPrintIdentity _sppIdentity;
        private HttpClient _httpClient;

        internal void Initialize(Type contract, Uri serviceUri, ISecurePullPrintIdentity sppIdentity, HttpClient httpClient)
        {
            _contract = contract;
            _serviceUri = serviceUri;
            _sppIdentity = sppIdentity;
            _httpClient = httpClient;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var webInvoke = targetMethod.GetCustomAttribute<WebInvokeAttribute>()
                ?? throw new InvalidOperationException($"{_contract?.Name}.{targetMethod.Name} not annotated with WebInvokeAttribute");
            var template = new UriTemplateSlim(webInvoke.UriTemplate ?? string.Empty);
            var variables = template.PathSegmentVariableNames.Concat(template.QueryValueVariableNames).ToList();

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "customerId", _sppIdentity?.CustomerId },
                { "machineId", _sppIdentity?.MachineId }
            };
            HttpContent content = null;
            var parameters = targetMethod.GetParameters();
            for (var i = 0; i < parameters.Length; i++)
            {
                if (variables.Any(x => string.Equals(x, parameters[i].Name, StringComparison.OrdinalIgnoreCase)))
                {
                    values[parameters[i].Name] = ToUriString(args[i]);
                }
                else if (args[i] is Stream stream)
                {
                    content = new StreamContent(stream);
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                }
                else
                {
                    content = new StringContent(JsonConvert.SerializeObject(args[i]), Encoding.UTF8, "application/json");
                }
            }

            var request = new HttpRequestMessage(new HttpMethod(webInvoke.Method ?? "GET"), template.BindByName(_serviceUri, values)) { Content = content };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (_sppIdentity?.MachineId != null)
            {
                var timestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                var signature = _sppIdentity.GetAuthorization(Encoding.UTF8.GetBytes($"{request.Method} {request.RequestUri.PathAndQuery} {timestamp}"));
                request.Headers.Authorization = new AuthenticationHeaderValue(AuthorizationScheme,
                    $"{_sppIdentity.CustomerId}:{_sppIdentity.MachineId}:{timestamp}:{signature}");
            }

            var context = ChannelOperationContext.Current;
            context?.PrepareRequest(request);

            HttpResponseMessage response;
            try
            {
                response = _httpClient.Send(request, HttpCompletionOption.ResponseHeadersRead);
            }
            catch (OperationCanceledException e)
            {
                throw new WebException($"Request to {request.RequestUri} timed out.", e, WebExceptionStatus.Timeout, null);
            }
            catch (HttpRequestException e)
            {
                var status = e.InnerException is SocketException ? WebExceptionStatus.ConnectFailure : WebExceptionStatus.SendFailure;
                throw new WebException($"Request to {request.RequestUri} failed: {e.Message}", e, status, null);
            }

            context?.ResponseReceived(response);

            if (!response.IsSuccessStatusCode)
            {
                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                response.Dispose();
                Logger.LogVerbose("[ChannelProxy.Invoke] {0} {1} answered {2}", request.Method, request.RequestUri, (int)response.StatusCode);
                throw new MpsWebException(ToError(response, body));
            }

            var returnType = targetMethod.ReturnType;
            if (returnType == typeof(void))
            {
                response.Dispose();
                return null;
            }

            if (returnType == typeof(Stream))
            {
                return response.Content.ReadAsStream();
            }

            using (response)
            {
                var json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (string.IsNullOrEmpty(json))
                {
                    return returnType.IsValueType ? Activator.CreateInstance(returnType) : null;
                }

                return JsonConvert.DeserializeObject(json, returnType);
            }
        }

        private static MpsError ToError(HttpResponseMessage response, string body)
        {
            MpsError error = null;
            try
            {
                var token = string.IsNullOrWhiteSpace(body) ? null : JToken.Parse(body);
                if (token is JObject obj)
                {
                    error = obj.ToObject<MpsError>();
                }
                else if (token?.Type == JTokenType.String)
                {
                    error = new MpsError { DeveloperMessage = token.Value<string>() };
                }
            }
            catch (JsonException)
            {
            }

            error = error ?? new MpsError { DeveloperMessage = string.IsNullOrWhiteSpace(body) ? null : body };
            error.Status = response.StatusCode;
            if (error.ErrorCode == null && response.Headers.TryGetValues("x-scout-error-code", out var codes))
            {
                error.ErrorCode = codes.FirstOrDefault();
            }

            return error;
        }

        private static string ToUriString(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case Guid guid:
                    return guid.ToString("D");
                case bool b:
                    return b ? "true" : "false";
                case DateTime dt:
                    return dt.ToString("o", CultureInfo.InvariantCulture);
                case DateTimeOffset dto:
                    return dto.ToString("o", CultureInfo.InvariantCulture);
                case IFormattable f:
                    return f.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }
    }
}
