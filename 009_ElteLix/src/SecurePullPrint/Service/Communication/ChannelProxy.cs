/*
 * Turns each call on a contract interface into one HTTP request. Invoke reads the method's
 * WebInvokeAttribute, binds the URI template from the arguments and the identity, serializes the
 * body, signs the request and lets the current ChannelOperationContext adjust it. It then sends
 * the request through HttpWebRequest. The context hears about every answer before it becomes the
 * return value, or, for an error status, before ToError turns it into an exception. Initialize has
 * to run before the first call, because Invoke reads the contract, base URI, identity and request
 * hook that it stores.
 */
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
using System.Threading;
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
    /// An HTTP error answer that carries the cloud's error (a JSON body or an error code header)
    /// throws MpsWebException with the WebException that holds the HttpWebResponse as its inner
    /// exception; any other error answer (e.g. a proxy's 503 page), a connection failure or a
    /// timeout throws that WebException.
    /// </summary>
    public class ChannelProxy : DispatchProxy
    {
        /// <summary>
        /// Scheme of the Authorization header, whose value is
        /// customerId:machineId:timestamp:signature.
        /// </summary>
        public const string AuthorizationScheme = "MpsAgent";

        private Type _contract;
        private Uri _serviceUri;
        private ISecurePullPrintIdentity _sppIdentity;
        /// <summary>
        /// Runs on each HttpWebRequest after its method is set and before the request's headers are
        /// copied, so a header of the same name set here is overwritten by that copy.
        /// </summary>
        private Action<HttpWebRequest> _configureRequest;

        /// <summary>
        /// The identity may be null; then requests go unsigned and {customerId} and {machineId}
        /// bind to null unless an argument supplies them.
        /// </summary>
        internal void Initialize(Type contract, Uri serviceUri, ISecurePullPrintIdentity sppIdentity, Action<HttpWebRequest> configureRequest)
        {
            _contract = contract;
            _serviceUri = serviceUri;
            _sppIdentity = sppIdentity;
            _configureRequest = configureRequest;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            // A contract method without the attribute fails before any request is built.
            var webInvoke = targetMethod.GetCustomAttribute<WebInvokeAttribute>()
                ?? throw new InvalidOperationException($"{_contract?.Name}.{targetMethod.Name} not annotated with WebInvokeAttribute");
            var template = new UriTemplateSlim(webInvoke.UriTemplate ?? string.Empty);
            // Every template variable name, path and query together; it decides which arguments go
            // into the URI.
            var variables = template.PathSegmentVariableNames.Concat(template.QueryValueVariableNames).ToList();

            // Seeded from the identity so templates can use {customerId} and {machineId} without a
            // matching argument; an argument with the same name, matched case-insensitively,
            // overwrites the seed.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "customerId", _sppIdentity?.CustomerId },
                { "machineId", _sppIdentity?.MachineId }
            };
            HttpContent content = null;
            var parameters = targetMethod.GetParameters();
            // Each argument goes to exactly one place: into the URI if its name is a template
            // variable, otherwise into the body, where a later body argument replaces an earlier
            // one.
            for (var i = 0; i < parameters.Length; i++)
            {
                if (variables.Any(x => string.Equals(x, parameters[i].Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Formatted culture-invariantly by ToUriString; a null argument stores null.
                    values[parameters[i].Name] = ToUriString(args[i]);
                }
                else if (args[i] is Stream stream)
                {
                    // A Stream argument becomes the raw body, labelled application/octet-stream.
                    content = new StreamContent(stream);
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                }
                else
                {
                    // Anything else, null included, is serialized as JSON, so a string argument
                    // "abc" goes out quoted as "\"abc\"" and null goes out as null.
                    content = new StringContent(JsonConvert.SerializeObject(args[i]), Encoding.UTF8, "application/json");
                }
            }

            // The method defaults to GET when the attribute names none.
            var request = new HttpRequestMessage(new HttpMethod(webInvoke.Method ?? "GET"), template.BindByName(_serviceUri, values)) { Content = content };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Only a request with a machine id is signed: the identity signs the UTF-8 text
            // "METHOD pathAndQuery timestamp", with the timestamp in round-trip ISO 8601 form, and
            // the same timestamp is repeated in the header.
            if (_sppIdentity?.MachineId != null)
            {
                var timestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                var signature = _sppIdentity.GetAuthorization(Encoding.UTF8.GetBytes($"{request.Method} {request.RequestUri.PathAndQuery} {timestamp}"));
                request.Headers.Authorization = new AuthenticationHeaderValue(AuthorizationScheme,
                    $"{_sppIdentity.CustomerId}:{_sppIdentity.MachineId}:{timestamp}:{signature}");
            }

            // The context is thread-static, so only one opened on this thread applies; it runs
            // after signing, so the signed text was taken before it could change anything.
            var context = ChannelOperationContext.Current;
            context?.PrepareRequest(request);

            // The HttpRequestMessage only gathers the URI, method and headers; HttpWebRequest does
            // the sending, and a header with several values is joined with commas.
            var webRequest = WebRequest.CreateHttp(request.RequestUri);
            webRequest.Method = request.Method.Method;
            _configureRequest?.Invoke(webRequest);
            foreach (var header in request.Headers)
            {
                webRequest.Headers[header.Key] = string.Join(",", header.Value);
            }

            HttpWebResponse response;
            try
            {
                // The content type has to be set before the body is written, and the request
                // stream is closed before GetResponse.
                if (content != null)
                {
                    webRequest.ContentType = content.Headers.ContentType.ToString();
                    using (var requestStream = webRequest.GetRequestStream())
                    {
                        content.CopyTo(requestStream, null, CancellationToken.None);
                    }
                }

                response = (HttpWebResponse)webRequest.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse errorResponse)
            {
                // The context hears the error answer first, so a caller that catches the exception
                // can still read the status, e.g. 304, from it.
                context?.ResponseReceived(errorResponse);
                string body;
                using (var reader = new StreamReader(errorResponse.GetResponseStream()))
                {
                    body = reader.ReadToEnd();
                }

                Logger.LogVerbose("[ChannelProxy.Invoke] {0} {1} answered {2}", request.Method, request.RequestUri, (int)errorResponse.StatusCode);
                var error = ToError(errorResponse, body);
                // Rethrowing keeps the original WebException with its Response and stack.
                if (error == null)
                {
                    throw;
                }

                throw new MpsWebException(error, e);
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.UnknownError && e.InnerException is HttpRequestException inner)
            {
                // HttpWebRequest gives no status for a refused or broken connection.
                var status = inner.InnerException is SocketException ? WebExceptionStatus.ConnectFailure : WebExceptionStatus.SendFailure;
                // Wrapped so that callers can branch on Status; the null response marks that no
                // answer arrived.
                throw new WebException($"Request to {request.RequestUri} failed: {inner.Message}", inner, status, null);
            }

            // Success answers reach the context too, before the body is read.
            context?.ResponseReceived(response);

            var returnType = targetMethod.ReturnType;
            if (returnType == typeof(void))
            {
                response.Dispose();
                return null;
            }

            if (returnType == typeof(Stream))
            {
                // Returned open; it holds the response until the caller disposes it.
                return response.GetResponseStream();
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var json = reader.ReadToEnd();
                if (string.IsNullOrEmpty(json))
                {
                    // An empty body gives the type's default: 0 for an int, the zero value for an
                    // enum, null for a reference type.
                    return returnType.IsValueType ? Activator.CreateInstance(returnType) : null;
                }

                return JsonConvert.DeserializeObject(json, returnType);
            }
        }

        /// <summary>
        /// The cloud's error in the answer; null when it carries none.
        /// </summary>
        private static MpsError ToError(HttpWebResponse response, string body)
        {
            // A JSON object maps onto MpsError and a bare JSON string becomes its
            // DeveloperMessage; arrays, numbers and text that is not JSON leave error null.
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

            // An error code header alone also counts as a cloud error.
            var code = response.Headers["x-scout-error-code"];
            if (error == null && code == null)
            {
                return null;
            }

            // Without a parsed error, any non-blank raw body becomes DeveloperMessage, e.g. the
            // text Quota exceeded together with a code header gives that message plus the code.
            error = error ?? new MpsError { DeveloperMessage = string.IsNullOrWhiteSpace(body) ? null : body };
            // Status always comes from the HTTP answer and replaces any status in the body; an
            // error code from the body wins over the header's.
            error.Status = response.StatusCode;
            error.ErrorCode = error.ErrorCode ?? code;

            return error;
        }

        private static string ToUriString(object value)
        {
            // Fixed formats keep URIs independent of the thread's culture: a Guid in hyphenated
            // form, lowercase booleans, dates in round-trip ISO 8601, and 1.5 stays "1.5" even
            // under a comma-decimal culture. DateTime and DateTimeOffset must come before
            // IFormattable, which they also implement.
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
