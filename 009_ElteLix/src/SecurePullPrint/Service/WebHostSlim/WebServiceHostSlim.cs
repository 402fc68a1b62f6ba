/*
 * Hosts a service object over HttpListener. The constructor reflects each ServiceContract
 * interface the object implements into one dispatcher per method, and each dispatcher checks its
 * WebInvoke template and parameters up front. Open starts the listener and an accept loop that
 * hands each request to the thread pool. There the request is matched by HTTP method and URI
 * template and authenticated unless the operation allows anonymous access. Its arguments are built
 * from template variables or a JSON body, and the method is invoked by reflection, with the result
 * written as JSON or a raw stream. Exceptions are turned into status codes plus an optional
 * x-scout-error-code header, and a thread-static OperationContext exposes the caller and headers
 * while the method runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Interfaces;

namespace ElteLix.SecurePullPrint.Service.WebHostSlim {
    public sealed class WebServiceHostSlim : IDisposable {
        /// <summary>
        /// DispatchWebRequest catches an HttpListenerException with this code on its own and only
        /// logs it, without trying to write an error response.
        /// </summary>
        public const int ERROR_CONNECTION_INVALID = 1229;

        /// <summary>
        /// One dispatcher for each method of every contract interface. The list is built once in
        /// the constructor and searched on every request.
        /// </summary>
        private readonly List<WebInvokeDispatcher> _dispatchers;
        private readonly object _serviceInstance;
        private readonly Uri _serviceBaseUri;
        /// <summary>
        /// Null while the host is closed; Close swaps it out atomically.
        /// </summary>
        private HttpListener _listener;

        /// <summary>
        /// Used for response bodies, request bodies and JSON-formatted error messages.
        /// </summary>
        public IJsonConvert JsonConvert { get; } = JsonDotNetJsonConvert.Default;

        /// <summary>
        /// Instantiate an instance of WebServiceHostSlim.  Once the
        /// instance is created, you can open the host by calling Open.
        /// </summary>
        /// <param name="serviceInstance">the instance of service implementation type</param>
        /// <param name="serviceBaseUri">
        /// the base Uri for the service.  The scheme of
        /// the Uri must be http or https port number and any other components
        /// of the Uri must be the same as the listening Uri of an http service.
        /// For example: http://localhost/{basepath}.
        /// </param>
        public WebServiceHostSlim(object serviceInstance, Uri serviceBaseUri) {
            if (serviceInstance == null)
                throw new ArgumentNullException(nameof(serviceInstance));

            if (serviceBaseUri == null)
                throw new ArgumentNullException(nameof(serviceBaseUri));

            if (serviceBaseUri.Scheme != Uri.UriSchemeHttp && serviceBaseUri.Scheme != Uri.UriSchemeHttps)
                throw new NotSupportedException("Only http or https scheme supported.");

            // Only interfaces marked with ServiceContractAttribute contribute operations; the
            // instance's own public methods are never exposed.
            var serviceContractTypes = serviceInstance.GetType().GetInterfaces()
                .Where(x => x.GetCustomAttributes(typeof(ServiceContractAttribute), false).Length > 0)
                .ToList();

            if (serviceContractTypes.Count == 0)
                throw new InvalidOperationException($"Service '{serviceInstance.GetType().Name}' does not implement a ServiceContract type.");

            // Every interface method must carry WebInvokeAttribute and valid parameters, so a bad
            // contract fails here at construction rather than on the first request.
            _dispatchers = serviceContractTypes
                .SelectMany(x => x.GetMethods())
                .Select(mi => new WebInvokeDispatcher(mi, this))
                .ToList();

            if (_dispatchers.Count == 0)
                throw new InvalidOperationException("A service contract must have at least one operation.");

            _serviceInstance = serviceInstance;
            _serviceBaseUri = serviceBaseUri;
        }

        /// <summary>
        /// Close the underlying HttpListener and create a new one to listen
        /// on the _serviceBaseUri.
        /// </summary>
        public void Open() {
            // Closing first lets Open be called again: the previous listener is stopped before it
            // is replaced.
            Close();

            var uriBuilder = new UriBuilder(_serviceBaseUri);
            if (EqualsIgnoreCase(uriBuilder.Host, "localhost"))
                uriBuilder.Host = "*";

            if (!uriBuilder.Path.EndsWith("/"))
                uriBuilder.Path += "/";

            var listener = new HttpListener();
            listener.Prefixes.Add(uriBuilder.ToString());

            try {
                listener.Start();

                #pragma warning disable CS4014
                // Posts only the first accept; GetContextCallback posts each later one.
                listener.BeginGetContext(GetContextCallback, listener);
                #pragma warning restore CS4014
            }
            catch (HttpListenerException hle) when (hle.ErrorCode == 32) // The process cannot access the file because it is being used by another process
            {
                // Rethrows with the URL and port in the message; the original exception is not
                // kept as the inner exception.
                throw new HttpListenerException(hle.ErrorCode, $"HTTP could not register URL {uriBuilder} because TCP port {uriBuilder.Port} is being used by another application");
            }

            // Set only after a successful start, so a failed Open leaves the host closed.
            _listener = listener;
        }

        /// <summary>
        /// Stop listening on the underlying HttpListener.
        /// </summary>
        public void Close() {
            // Exchange ensures that repeated or concurrent Close calls stop a given listener at
            // most once.
            var listener = Interlocked.Exchange(ref _listener, null);
            if (listener != null) {
                try {
                    // Errors from Stop are swallowed so that Close and Dispose do not throw.
                    listener.Stop();
                }
                catch {
                }
            }
        }

        public void Dispose() {
            Close();
        }

        void GetContextCallback(IAsyncResult ar) {
            // After Close, the listener is stopped and the callback must not post another
            // BeginGetContext on it.
            var listener = (HttpListener)ar.AsyncState;
            if (!listener.IsListening)
                return;

            try {
                // The request is handed to the thread pool so the next accept can be posted at
                // once and requests run concurrently.
                HttpListenerContext context = listener.EndGetContext(ar);

                ThreadPool.QueueUserWorkItem(DispatchWebRequest, context);

                #pragma warning disable CS4014
                listener.BeginGetContext(GetContextCallback, listener);
                #pragma warning restore CS4014
            }
            catch (Exception e) {
                // If the listener is still running, a new accept is posted so one failed request
                // does not end the loop. If it has stopped, the loop ends here.
                var innerMessage = e.InnerException?.Message ?? e.Message;
                Logger.LogError($"[{nameof(WebServiceHostSlim)}.{nameof(GetContextCallback)}] Exception occurred: {innerMessage}");
                if (!listener.IsListening) {
                    Logger.Log("HttpListener stopped.");
                }
                else {
                    try {
                        #pragma warning disable CS4014
                        listener.BeginGetContext(GetContextCallback, listener);
                        #pragma warning restore CS4014
                    }
                    catch (Exception ex) {
                        Logger.LogError(ex, $"[{nameof(WebServiceHostSlim)}.{nameof(GetContextCallback)}] BeginGetContext failed.");
                    }
                }
            }
        }

        /// <summary>
        /// Handles one request on a thread-pool thread. Whatever path it takes, the finally block
        /// closes the response.
        /// </summary>
        void DispatchWebRequest(object state) {
            var context = (HttpListenerContext)state;

            // Declared outside the try block so the connection-gone handler can log it. It stays
            // null if reading the request fails.
            string requestDescription = null;
            try {
                Uri uri = context.Request.Url;
                requestDescription = string.Format("{0} {1}", context.Request.HttpMethod, uri);

                // Any URL whose last segment is Help gets the operation list before matching or
                // authentication, whatever the HTTP method.
                if (HandledAsHelp(context))
                    return;

                Logger.LogVerbose("[WebServiceHostSlim.DispatchWebRequest] " + requestDescription);

                (WebInvokeDispatcher dispatcher, UriTemplateMatchSlim match) = SelectDispatcher(context.Request);

                IPrincipal remoteUser = null;

                // Dispatchers marked AllowAnonymous skip this block, which leaves remoteUser null.
                if (dispatcher.RequireAuthorization) {
                    // The service instance itself must implement IAuthenticationProvider; if it
                    // does not, the request ends with a 500.
                    var authenticationProvider = _serviceInstance as IAuthenticationProvider;
                    if (authenticationProvider == null)
                        throw new WebHostSlimException(HttpStatusCode.InternalServerError, "IAuthenticationProvider is missing.");

                    remoteUser = authenticationProvider.Authenticate(uri, context.Request.Headers);

                    // A null principal means rejection: the client gets 401 with a challenge
                    // header, and the operation is never invoked.
                    if (remoteUser == null) {
                        string authenticateHeaderValue = authenticationProvider.GetAuthenticateHeaderValue(uri);
                        context.Response.AddHeader("WWW-Authenticate", authenticateHeaderValue);
                        context.Response.StatusCode = 401;
                        return;
                    }
                }

                // Establish a context for the service implementation class.
                // We cache the operation context percolating in via the headers
                // and the RemoteUser principal from authentication.
                using (new OperationContext(remoteUser, context.Request.Headers)) {
                    // Disposing the context clears the thread-static Current. This matters because
                    // thread-pool threads are reused for later requests.
                    dispatcher.Invoke(context, match);
                }
            }
            catch (HttpListenerException e) when (e.ErrorCode == ERROR_CONNECTION_INVALID) {
                // client has already gone away
                Logger.Log($"[{nameof(WebServiceHostSlim)}.{nameof(DispatchWebRequest)}] {requestDescription} : Connection gone.");
            }
            catch (Exception e) {
                // Passing dontThrow makes a failure while writing the error response get logged
                // instead of escaping the thread-pool callback.
                HandleDispatchException(e, context, true);
            }
            finally {
                try {
                    // Errors on close are ignored, for example when the response was already
                    // closed by HandledAsHelp or by the client.
                    context.Response.Close();
                }
                catch {}
            }
        }

        /// <summary>
        /// Picks a status code and an optional error code from the unwrapped exception, then writes
        /// the exception message as the body, JSON-encoded if the client accepts JSON.
        /// </summary>
        void HandleDispatchException(Exception originalException, HttpListenerContext context, bool dontThrow = false) {
            var requestDescription = string.Format("{0} {1}", context.Request.HttpMethod, context.Request.Url);

            try {
                Exception e = UnwrapException(originalException);
                var exceptionMessage = e.Message;
                Logger.Log($"[{nameof(WebServiceHostSlim)}.{nameof(HandleDispatchException)}] {requestDescription} : Exception observed: {exceptionMessage}");
                Logger.LogVerbose(e.ToString());

                // Exception types not listed in the switch below are reported as 500.
                var statusCode = HttpStatusCode.InternalServerError;
                string code = null;

                // Cases are tried in order. Derived types take their base's case:
                // ArgumentNullException gives 400, and so does ObjectDisposedException, which
                // derives from InvalidOperationException. For example, "Endpoint not found." from
                // SelectDispatcher gives 404 with the WebHostError code.
                switch (e) {
                    case WebHostSlimException wre: {
                        statusCode = wre.StatusCode;
                        code = WebHostSlimException.WebHostError;
                        break;
                    }
                    case MpsWebException mex: {
                        statusCode = HttpStatusCode.InternalServerError;
                        // A null Error or ErrorCode leaves the error-code header off.
                        code = mex.Error?.ErrorCode;
                        break;
                    }
                    case WebInvokeException _: {
                        statusCode = HttpStatusCode.InternalServerError;
                        code = WebInvokeException.CloudServerError;
                        break;
                    }
                    case UnauthorizedAccessException _: {
                        // if it's unauthorized access EXCEPTION then the access exists, but is not authorized
                        statusCode = HttpStatusCode.Forbidden;
                        break;
                    }
                    case InvalidOperationException _:
                    case ArgumentException _: {
                        // if the client passes an bad value, return a bad request status
                        statusCode = HttpStatusCode.BadRequest;
                        break;
                    }
                }

                context.Response.StatusCode = (int)statusCode;
                if (!string.IsNullOrEmpty(code)) {
                    context.Response.AddHeader("x-scout-error-code", code);
                }

                // JSON is used only when an Accept entry is exactly "application/json".
                // Serializing turns the message into a quoted JSON string literal.
                if (context.Request.AcceptTypes?.Any(x => x == "application/json") ?? false) {
                    context.Response.ContentType = "application/json; charset=utf-8";
                    exceptionMessage = JsonConvert.Serialize(exceptionMessage);
                }
                else {
                    context.Response.ContentType = "text/plain";
                }

                // Falls back to "no messages" when the message is null.
                var utf8 = Encoding.UTF8.GetBytes(exceptionMessage ?? "no messages");
                using (context.Response.OutputStream) {
                    context.Response.ContentLength64 = utf8.Length;
                    context.Response.OutputStream.Write(utf8, 0, utf8.Length);
                }

                Logger.Log($"[{nameof(WebServiceHostSlim)}.{nameof(HandleDispatchException)}] Return status:'{statusCode}' x-scout-error-code:'{code}' to client.");
            }
            catch (Exception ex) when (dontThrow) {
                Logger.LogError(ex, $"[{nameof(WebServiceHostSlim)}.{nameof(HandleDispatchException)}] Request:{requestDescription}");
            }
        }

        /// <summary>
        /// Looks for the most specific exception to report. First it searches the whole inner chain
        /// for the host's own exception types, in the order WebHostSlimException,
        /// WebInvokeException, MpsWebException. Failing that, it peels one level off a
        /// TargetInvocationException (from MethodInfo.Invoke) or an AggregateException. For
        /// example, a TargetInvocationException wrapping an ArgumentException yields the
        /// ArgumentException, and so a 400.
        /// </summary>
        Exception UnwrapException(Exception e) {
            return
                FindInnerException<WebHostSlimException>(e) ??
                FindInnerException<WebInvokeException>(e) ??
                FindInnerException<MpsWebException>(e) ??
                (e as TargetInvocationException)?.InnerException ??
                (e as AggregateException)?.InnerException ??
                e;
        }

        (WebInvokeDispatcher, UriTemplateMatchSlim) SelectDispatcher(HttpListenerRequest request) {
            // Among the dispatchers whose method and template both match, the one with the fewest
            // bound variables wins, so a literal path beats a variable one. For example, GET
            // jobs/active with no variables is preferred over jobs/{id} with one. OrderBy is
            // stable, so ties go to the dispatcher listed first.
            var dispatcherMatch =
                _dispatchers
                    .Select(x => new { Dispatcher = x, Match = x.Match(request) })
                    .Where(x => x.Match != null)
                    .OrderBy(x => x.Match.BoundVariables.Count)
                    .ToList()
                    .FirstOrDefault();

            // The same 404 is returned when no template matches and when only the HTTP method
            // differs.
            if (dispatcherMatch == null)
                throw new WebHostSlimException(HttpStatusCode.NotFound, "Endpoint not found.");

            return (dispatcherMatch.Dispatcher, dispatcherMatch.Match);
        }

        bool HandledAsHelp(HttpListenerContext context) {
            // The comparison ignores case, so .../help and .../HELP both get the help page.
            if (!EqualsIgnoreCase(context.Request.Url.Segments.Last(), "Help"))
                return false;

            var sb = new StringBuilder();
            sb.Append("<html><head><title>Help</title></head><body>");
            sb.Append("<ul>");
            foreach (var dispatcher in _dispatchers) {
                // The marker flags operations that require authentication.
                var tag = dispatcher.RequireAuthorization ? "⏣" : "";
                // HTML-escaped so that template characters show up literally in the list.
                var opDescription = (dispatcher.WebInvoke.Method + " " + dispatcher.WebInvoke.UriTemplate + " " + tag).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                sb.Append($"<li>{opDescription}</li>");
            }
            sb.Append("</ul>");
            sb.Append("</body></html>");

            context.Response.ContentType = "text/html; charset=utf-8";
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            using (context.Response.OutputStream) {
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            // DispatchWebRequest closes the response again in its finally block, where any
            // resulting error is ignored.
            context.Response.Close();

            return true;
        }

        static bool EqualsIgnoreCase(string a, string b) =>
            string.Equals(a, b, StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Thrown by the host itself with a chosen status code. HandleDispatchException reports it
        /// with that code and the WebHostError error code.
        /// </summary>
        [Serializable]
        class WebHostSlimException : Exception {
            public const string WebHostError = "WebHostError";
            public HttpStatusCode StatusCode { get; }

            public WebHostSlimException(HttpStatusCode code, string message) : base(message) {
                StatusCode = code;
            }
        }

        /// <summary>
        /// Binds one contract method to its WebInvoke template. The constructor rejects
        /// inconsistent signatures so that request-time binding can rely on them.
        /// </summary>
        class WebInvokeDispatcher {
            UriTemplateSlim UriTemplate { get; }
            MethodInfo MethodInfo { get; }
            WebServiceHostSlim ServiceHost { get; }

            public WebInvokeAttribute WebInvoke { get; }
            public bool RequireAuthorization { get; }

            public WebInvokeDispatcher(MethodInfo mi, WebServiceHostSlim serviceHost) {
                MethodInfo = mi ?? throw new ArgumentNullException(nameof(mi));
                ServiceHost = serviceHost ?? throw new ArgumentNullException(nameof(serviceHost));

                // Only the first WebInvokeAttribute on the method is used.
                var attr = mi.GetCustomAttributes(false).OfType<WebInvokeAttribute>().FirstOrDefault()
                    ?? throw new InvalidOperationException($"{mi.Name} not annotated with WebInvokeAttribute");

                UriTemplate = new UriTemplateSlim(attr.UriTemplate);
                WebInvoke = attr;
                RequireAuthorization = !attr.AllowAnonymous;

                ParameterInfo[] parameters = mi.GetParameters();

                // Each path variable needs a parameter of the same name, compared
                // case-insensitively, of type string or Guid.
                foreach (var name in UriTemplate.PathSegmentVariableNames) {
                    ParameterInfo match = parameters.FirstOrDefault(x => EqualsIgnoreCase(x.Name, name));
                    if (match == null)
                        throw new InvalidOperationException($"Operation '{mi.Name}' in contract '{mi.DeclaringType?.Name}' has a UriTemplate that expects a parameter named '{name}', but there is no input parameter with that name on the operation.");
                    if (match.ParameterType != typeof(string) && match.ParameterType != typeof(Guid))
                        throw new InvalidOperationException($"Operation '{mi.Name}' in contract '{mi.DeclaringType?.Name}' has a path variable named '{match.Name}' which does not have type 'string' or 'guid'.  Variables for UriTemplate path segments must have type 'string' or 'guid'.");
                }

                // Query variables need a matching parameter of any type; converting the value
                // happens in PrepareParameters.
                foreach (var name in UriTemplate.QueryValueVariableNames) {
                    ParameterInfo match = parameters.FirstOrDefault(x => EqualsIgnoreCase(x.Name, name));
                    if (match == null)
                        throw new InvalidOperationException($"Operation '{mi.Name}' in contract '{mi.DeclaringType?.Name}' has a UriTemplate that expects a parameter named '{name}', but there is no input parameter with that name on the operation.");
                }

                // A parameter not named in the template is the body parameter. GET operations may
                // not have one, and other methods may have at most one. For example, a POST with
                // template jobs/{id} and parameters (string id, Job job) binds job from the body.
                int bodyParameters = 0;
                foreach (var pi in parameters) {
                    var inPath = UriTemplate.PathSegmentVariableNames.Any(x => EqualsIgnoreCase(x, pi.Name));
                    var inQuery = UriTemplate.QueryValueVariableNames.Any(x => EqualsIgnoreCase(x, pi.Name));

                    if (!inPath && !inQuery) {
                        if (EqualsIgnoreCase(WebInvoke.Method, "GET"))
                            throw new InvalidOperationException($"Operation '{mi.Name}' in contract '{mi.DeclaringType?.Name}' uses GET, but also has body parameter '{pi.Name}'. GET operations cannot have a body. Either make the parameter '{pi.Name}' a UriTemplate parameter, or switch from WebGetAttribute to WebInvokeAttribute.");

                        if (++bodyParameters > 1)
                            throw new InvalidOperationException($"Operation '{mi.Name}' of contract '{mi.DeclaringType?.Name}' specifies multiple request body parameters to be serialized without any wrapper elements. At most one body parameter can be serialized without wrapper elements. Either remove the extra body parameters or set the BodyStyle property on the WebGetAttribute/WebInvokeAttribute to Wrapped.");
                    }
                }
            }

            public UriTemplateMatchSlim Match(HttpListenerRequest request) {
                // Returning null for a different HTTP method lets another dispatcher match the
                // same path.
                if (!EqualsIgnoreCase(request.HttpMethod, WebInvoke.Method))
                    return null;

                // The template is matched relative to the service base URI.
                return UriTemplate.Match(ServiceHost._serviceBaseUri, request.Url);
            }

            public void Invoke(HttpListenerContext context, UriTemplateMatchSlim match) {
                var args = PrepareParameters(context.Request, match);

                // Exceptions thrown by the operation arrive wrapped in a
                // TargetInvocationException, which UnwrapException removes.
                var result = MethodInfo.Invoke(ServiceHost._serviceInstance, args);
                // A void operation sends an empty body with HttpListener's default status of 200.
                if (MethodInfo.ReturnType == typeof(void)) {
                    context.Response.ContentLength64 = 0;
                    return;
                }

                // Chosen by the declared return type. A null result gives an empty body, and both
                // streams are disposed after the copy.
                if (MethodInfo.ReturnType == typeof(Stream)) {
                    context.Response.ContentType = "application/octet-stream";

                    using (var resStream = result as Stream ?? Stream.Null)
                    using (context.Response.OutputStream) {
                        resStream.CopyTo(context.Response.OutputStream);
                    }
                    return;
                }

                // Any other result, including null, is serialized to JSON; a null result becomes
                // the text null.
                var responseJson = ServiceHost.JsonConvert.Serialize(result);
                var utf8 = Encoding.UTF8.GetBytes(responseJson);

                Logger.LogVerbose("[WebServiceHostSlim.Invoke] Return: " + responseJson);

                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = utf8.Length;
                using (context.Response.OutputStream) {
                    context.Response.OutputStream.Write(utf8, 0, utf8.Length);
                }
            }

            /// <summary>
            /// Builds the argument array in the method's parameter order. Each value comes from a
            /// bound template variable if there is one, otherwise from a query default or the
            /// request body.
            /// </summary>
            object[] PrepareParameters(HttpListenerRequest request, UriTemplateMatchSlim match) {
                ParameterInfo[] pis = MethodInfo.GetParameters();
                var args = new object[pis.Length];

                for (var i = 0; i < pis.Length; i++) {
                    ParameterInfo pi = pis[i];

                    var val = match.BoundVariables.GetValues(pi.Name)?.FirstOrDefault();
                    if (val != null) {
                        // Special types are converted first. For a TimeSpan, "01:30:00" parses
                        // directly, while "PT1H30M" falls back to XmlConvert's ISO 8601 format. A
                        // DateTimeOffset is parsed with the invariant culture and RoundtripKind.
                        if (pi.ParameterType == typeof(TimeSpan))
                            args[i] = TimeSpan.TryParse(val, out var ts) ? ts : System.Xml.XmlConvert.ToTimeSpan(val);
                        else if (pi.ParameterType == typeof(Guid))
                            args[i] = System.Xml.XmlConvert.ToGuid(val);
                        else if (pi.ParameterType == typeof(DateTimeOffset))
                            args[i] = DateTimeOffset.Parse(val, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.RoundtripKind);
                        else if (pi.ParameterType == typeof(byte[]))
                            args[i] = Convert.FromBase64String(val);
                        else if (pi.ParameterType == typeof(Uri))
                            args[i] = new Uri(val, UriKind.RelativeOrAbsolute);
                        else
                        {
                            // Nullable types are unwrapped before converting, so "5" becomes 5 for
                            // an int? parameter. Enum.Parse takes a name or a number,
                            // case-sensitively, and throws ArgumentException, which gives a 400,
                            // for unknown values.
                            var targetType = Nullable.GetUnderlyingType(pi.ParameterType) ?? pi.ParameterType;
                            args[i] = targetType.IsEnum ? Enum.Parse(targetType, val) : Convert.ChangeType(val, targetType);
                        }
                    }
                    else {
                        // A query variable missing from the URL takes the parameter's declared
                        // default, otherwise the type default. For example, int count = 10 gets
                        // 10.
                        if (match.Template.QueryValueVariableNames.Any(x => EqualsIgnoreCase(x, pi.Name))) {
                            args[i] = pi.HasDefaultValue ? pi.DefaultValue : DefaultValue(pi.ParameterType);
                        }
                        else {
                            // A missing non-query value on GET or HEAD cannot come from a body, so
                            // it is rejected with 400.
                            if (EqualsIgnoreCase(WebInvoke?.Method, "GET") || EqualsIgnoreCase(WebInvoke?.Method, "HEAD")) {
                                throw new WebHostSlimException(HttpStatusCode.BadRequest, $"parameter {pi.Name} is missing.");
                            }

                            // A Stream parameter receives the request body unread, so the
                            // operation itself reads it.
                            if (pi.ParameterType == typeof(Stream)) {
                                args[i] = request.InputStream;
                            }
                            else {
                                // Only the exact type "application/xml" is refused with 415; every
                                // other content type is read as JSON.
                                if (request.ContentType == "application/xml")
                                    throw new WebHostSlimException(HttpStatusCode.UnsupportedMediaType, "application/xml content not supported");

                                // The body is read once as UTF-8, and the reader disposes the
                                // input stream. That is enough because the constructor allows at
                                // most one body parameter.
                                using (var sr = new StreamReader(request.InputStream, Encoding.UTF8)) {
                                    var json = sr.ReadToEnd();

                                    Logger.LogVerbose("[WebServiceHostSlim.PrepareParameters] Request body: " + json);

                                    // An empty body yields the type default, for example null for
                                    // a class or 0 for an int.
                                    if (string.IsNullOrEmpty(json)) {
                                        args[i] = DefaultValue(pi.ParameterType);
                                        continue;
                                    }

                                    args[i] = ServiceHost.JsonConvert.Deserialize(json, pi.ParameterType);
                                }
                            }
                        }
                    }
                }

                return args;
            }

            /// <summary>
            /// Value types get a zeroed instance; reference types get null.
            /// </summary>
            static object DefaultValue(Type t) => t.IsValueType ? Activator.CreateInstance(t) : null;
        }

        /// <summary>
        /// Per-thread context for the running operation, set by the constructor and cleared by
        /// Dispose. Current is null outside a dispatched call, and RemoteUser is null for anonymous
        /// operations.
        /// </summary>
        public sealed class OperationContext : IDisposable {
            [ThreadStatic]
            static OperationContext _current;

            public OperationContext(IPrincipal remoteUser, NameValueCollection headers) {
                RemoteUser = remoteUser;
                Headers = headers;
                _current = this;
            }

            public static OperationContext Current => _current;
            public IPrincipal RemoteUser { get; }
            public NameValueCollection Headers { get; }

            public void Dispose() => _current = null;
        }

        /// <summary>
        /// Implemented by the service instance. Authenticate returns null to reject a request, and
        /// GetAuthenticateHeaderValue then supplies the WWW-Authenticate header for the 401.
        /// </summary>
        public interface IAuthenticationProvider
        {
            string GetAuthenticateHeaderValue(Uri requestUri);
            IPrincipal Authenticate(Uri requestUri, NameValueCollection headers);
        }

        public interface IJsonConvert
        {
            string Serialize(object obj);

            object Deserialize(string json, Type type);
        }

        /// <summary>
        /// Uses Newtonsoft.Json with its default settings for every serialization the host
        /// performs.
        /// </summary>
        class JsonDotNetJsonConvert : IJsonConvert
        {
            public static readonly IJsonConvert Default = new JsonDotNetJsonConvert();

            public object Deserialize(string json, Type type) => Newtonsoft.Json.JsonConvert.DeserializeObject(json, type);
            public string Serialize(object obj) => Newtonsoft.Json.JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        ///  Walks the InnerException chain to find the first
        ///  exception of type &lt;T&gt;, or null if there is none.
        /// </summary>
        internal static T FindInnerException<T>(Exception ex) where T : Exception =>
            ex == null ? null : ex as T ?? FindInnerException<T>(ex.InnerException);
    }
}
