/*
 * Serves a plain service object as a REST endpoint over HttpListener. It reflects over the
 * object's ServiceContract interfaces and builds one dispatcher per method marked WebGet or
 * WebInvoke. Open starts an accept loop that hands each request to the thread pool.
 * DispatchWebRequest answers help pages, picks the matching dispatcher, checks authorization
 * through the service when the operation asks for it, and invokes the method inside an
 * OperationContext holding the principal. Dispatchers turn URI variables and the JSON body into
 * arguments and write the result as JSON or a raw stream. Dispatch failures become an HTTP status
 * plus a text or JSON message.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Xml;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Security.Principal;

namespace System.ServiceModel.Web
{
    /// <summary>
    /// A surrogate/replacement for the missing System.ServiceModel.Web.WebServiceHost.  Provided to make
    /// it easy to support HTTPS self hosted REST services via HttpListener directly.
    /// </summary>
    public sealed class WebServiceHostSlim : IDisposable
    {
        /// <summary>
        /// Kept in the order the contract methods were reflected; matching walks this list on every
        /// request.
        /// </summary>
        readonly List<WebInvokeDispatcher> dispatchers;
        readonly object serviceInstance;
        readonly Uri serviceBaseUri;
        /// <summary>
        /// Null whenever the host is not listening; GetContextCallback reads this to tell a
        /// shutdown from a failure.
        /// </summary>
        HttpListener listener;
        public WebServiceHostSlim(object serviceInstance, Uri serviceBaseUri)
        {
            if (serviceInstance == null)
                throw new ArgumentNullException("serviceInstance");
            if (serviceBaseUri == null)
                throw new ArgumentNullException("serviceBaseUri");
            if (serviceBaseUri.Scheme != Uri.UriSchemeHttp && serviceBaseUri.Scheme != Uri.UriSchemeHttps)
                throw new NotSupportedException("Only http or https scheme supported.");

            // Only interfaces whose own declaration carries ServiceContractAttribute count, since
            // inherited attributes are not looked up.
            var serviceContracts = serviceInstance.GetType().GetInterfaces().Where(x =>
            {
                var attributes = x.GetCustomAttributes(typeof(ServiceContractAttribute), false);
                return attributes != null && attributes.Length != 0;
            }).ToList();
            if (serviceContracts.Count == 0)
                throw new InvalidOperationException(String.Format("Service '{0}' does not implement a ServiceContract type.",
                    serviceInstance.GetType().Name));

            // Every method of every contract gets a dispatcher, but only those with WebGet or
            // WebInvoke end up with a UriTemplate, so the rest are dropped here. Dispatcher
            // constructors throw on invalid operations, so such errors surface when the host is
            // built, not per request.
            dispatchers = serviceContracts.SelectMany(x => x.GetMethods()).Select(mi => new WebInvokeDispatcher(mi, this))
                .Where(x => x.UriTemplate != null).ToList();
            if (dispatchers.Count == 0)
                throw new InvalidOperationException("ContractDescription '{serviceContract.Name}' has zero operations; a contract must have at least one operation.");

            this.serviceInstance = serviceInstance;
            this.serviceBaseUri = serviceBaseUri;
        }

        
        /// <summary>
        /// Optional serializer for bodies, results and JSON error messages; when null,
        /// DataContractJsonConvert.Default is used.
        /// </summary>
        public IJsonConvert JsonConvert { get; set; }

        /// <summary>
        /// Start listening for requests
        /// </summary>
        public void Open()
        {
            // Stops any previous listener first, so calling Open twice replaces the old
            // registration instead of adding a second one.
            Close();
            var uriBuilder = new UriBuilder(serviceBaseUri);
            // A "*" host makes HttpListener accept requests for this port under any host name, not
            // just the literal localhost.
            if (EqualsIgnoreCase(uriBuilder.Host, "localhost"))
                uriBuilder.Host = "*";
            // HttpListener rejects prefixes that do not end in "/", so one is appended when the
            // base path lacks it.
            if (!uriBuilder.Path.EndsWith("/"))
                uriBuilder.Path += "/";
            var h = new HttpListener();
            h.Prefixes.Add(uriBuilder.ToString());
            try
            {
                h.Start();
                // Starts the accept loop; GetContextCallback re-arms it after every accepted
                // request.
                h.BeginGetContext(GetContextCallback, h);
            }
            catch (HttpListenerException ex)
            {
                // Rewrites this specific error code into a message naming the busy port; any other
                // listener error is rethrown unchanged.
                if (ex.ErrorCode == 0x20)
                    throw new HttpListenerException(ex.ErrorCode, String.Format("HTTP could not register URL {0} because TCP port {1} is being used by another application",
                        uriBuilder.ToString(), uriBuilder.Port));
                throw;
            }
            // Assigned only after Start succeeded, so a failed Open leaves the host closed.
            listener = h;
        }

        /// <summary>
        /// Stop listening for requests
        /// </summary>
        public void Close()
        {
            // Swapping in null atomically means only one of several concurrent Close calls stops
            // the listener, and the callback sees null before Stop raises its exception.
            var l = Interlocked.Exchange(ref listener, null);
            if (l != null)
            {
                // Errors from stopping are ignored so that Close and Dispose never throw.
                try { l.Stop(); }
                catch { }
            }
        }

        public void Dispose()
        {
            Close();
        }

        void GetContextCallback(IAsyncResult ar)
        {
            var hl = (HttpListener)ar.AsyncState;
            HttpListenerContext c;
            try
            {
                c = hl.EndGetContext(ar);
                // The request runs on a pool thread and BeginGetContext is re-armed immediately,
                // so further requests are accepted while this one is handled.
                ThreadPool.QueueUserWorkItem(DispatchWebRequest, c);
                hl.BeginGetContext(GetContextCallback, hl);
            }
            catch (Exception ex)
            {
                // Stop makes the pending EndGetContext throw; listener being null tells a normal
                // shutdown, which ends the accept loop, apart from a real failure, after which it goes on.
                if (listener == null)
                    Console.WriteLine("HttpListener stopped.");
                else
                {
                    Console.WriteLine("HttpListener unknown exception {0}", ex);
                    // Re-arms only while the listener still reports it is listening; any error
                    // from that attempt is swallowed, which ends the loop.
                    try { if (hl.IsListening) hl.BeginGetContext(GetContextCallback, hl); } catch { }
                }
            }
        }

        void DispatchWebRequest(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;
            try
            {
                var uri = context.Request.Url;
                // The help check comes before matching and authorization, so a URL ending in
                // "Help" is answered with the listing even if an operation's template would also
                // match it.
                if (HandledAsHelp(context))
                    return;

                // When several templates match, the one binding the fewest variables wins. For
                // example, "items/all" beats "items/{id}" for the path items/all, because it binds
                // 0 variables against 1.
                var found = dispatchers.Select(x => new { Dispatcher = x, Match = x.Match(context.Request) })
                    .Where(x => x.Match != null).OrderBy(x => x.Match.BoundVariables.Count).FirstOrDefault();
                if (found != null)
                {
                    IPrincipal principal = null;
                    if (found.Dispatcher.RequireAuthorization)
                    {
                        // Authorization is delegated to the service object itself, which must
                        // implement IAuthenticationProvider when any of its operations requires
                        // it.
                        var auth = serviceInstance as IAuthenticationProvider;
                        if (auth == null)
                            throw new WebException(HttpStatusCode.InternalServerError, "IAuthenticationProvider is missing.");
                        principal = auth.Authenticate(uri, context.Request.Headers);
                        if (principal == null)
                        {
                            var challenge = auth.GetAuthenticateHeaderValue(uri);
                            // The challenge text travels as the exception message and ends up in
                            // the WWW-Authenticate header below.
                            throw new WebException(HttpStatusCode.Unauthorized, challenge);
                        }
                    }

                    // OperationContext is thread-static, so the service method can read the
                    // principal through OperationContext.Current on this pool thread; disposing it
                    // clears the value again.
                    using (new OperationContext(principal))
                        found.Dispatcher.Invoke(context, found.Match);
                }
                else
                    throw new WebException(HttpStatusCode.NotFound, "Endpoint not found.");
            }
            catch (Exception ex)
            {
                try
                {
                    // WebException carries its own status; any other exception starts as 500.
                    int statusCode = (int)((ex as WebException)?.StatusCode ?? HttpStatusCode.InternalServerError);
                    // MethodInfo.Invoke wraps service exceptions in TargetInvocationException, so
                    // the inner message is the one reported.
                    string message = (ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message;
                    // These checks look at InnerException, so they apply to exceptions thrown by
                    // the service method itself. Invalid operation and argument errors become 400,
                    // and unauthorized access becomes 403.
                    if (ex.InnerException is InvalidOperationException ||
                        ex.InnerException is ArgumentException)
                        statusCode = 400;
                    else if (ex.InnerException is UnauthorizedAccessException)
                        statusCode = 403;

                    context.Response.StatusCode = statusCode;
                    // A 401 response gets only the challenge header and no body; the finally block
                    // closes it.
                    if (statusCode == 401)
                    {
                        context.Response.AddHeader("WWW-Authenticate", ex.Message);
                        return;
                    }

                    // JSON is used only when an Accept entry is exactly "application/json";
                    // otherwise the message goes out as plain text.
                    if (context.Request.AcceptTypes?.Any(x => x == "application/json") == true)
                    {
                        context.Response.ContentType = "application/json; charset=utf-8";
                        // Serializing the message string produces a quoted JSON string literal.
                        message = (JsonConvert ?? DataContractJsonConvert.Default).Serialize(message);
                    }
                    else
                        context.Response.ContentType = "text/plain";
                    var bytes = Encoding.UTF8.GetBytes(message);
                    using (context.Response.OutputStream)
                    {
                        context.Response.ContentLength64 = bytes.Length;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    context.Response.Close();
                }
                catch (Exception ex2)
                {
                    // If the error response itself cannot be written, the failure is only logged
                    // to standard error.
                    Console.Error.WriteLine(ex2);
                }
            }
            finally
            {
                // Always closes the response, whatever path was taken; a second Close on an
                // already closed response is ignored.
                try { context.Response.Close(); }
                catch { }
            }
        }

        bool HandledAsHelp(HttpListenerContext context)
        {
            // Compares only the final path segment, case-insensitively, so "/svc/help" and
            // "/svc/HELP" both produce the listing.
            if (!EqualsIgnoreCase(context.Request.Url.Segments.Last(), "Help"))
                return false;

            var sb = new StringBuilder();
            sb.Append("<html><head><title>Help</title></head><body>");
            sb.Append("<ul>");
            foreach (var x in dispatchers)
            {
                // Escapes & first so that the entities added for < and > are not escaped a second
                // time.
                var line = (x.WebInvoke.Method + " " + x.WebInvoke.UriTemplate)
                    .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                sb.Append($"<li>{line}</li>");
            }
            sb.Append("</ul>");
            sb.Append("</body></html>");
            context.Response.ContentType = "text/html";
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            using (context.Response.OutputStream)
            {
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
            return true;
        }

        /// <summary>
        /// Binds one contract method to its HTTP method and URI template. It validates the method's
        /// parameters against that template once, then per request matches URLs, builds arguments
        /// and writes the result.
        /// </summary>
        class WebInvokeDispatcher
        {
            public readonly UriTemplateSlim UriTemplate;
            public readonly WebInvokeAttribute WebInvoke;
            public readonly MethodInfo MethodInfo;
            public readonly WebServiceHostSlim ServiceHost;

            /// <summary>
            /// Set when the method carries CategoryAttribute with the category text
            /// "RequireAuthorization".
            /// </summary>
            public readonly bool RequireAuthorization;
        
            public WebInvokeDispatcher(MethodInfo mi, WebServiceHostSlim serviceHost)
            {
                MethodInfo = mi;
                ServiceHost = serviceHost;

                var customAttributes = mi.GetCustomAttributes(false);
                var invokeAttribute = customAttributes.OfType<WebInvokeAttribute>().FirstOrDefault();
                // A WebGet attribute is turned into an equivalent GET WebInvoke, copying only the
                // settings that were set explicitly. That way the rest of the dispatcher handles a
                // single attribute type.
                if (invokeAttribute == null)
                {
                    var getAttribute = customAttributes.OfType<WebGetAttribute>().FirstOrDefault();
                    if (getAttribute != null)
                    {
                        invokeAttribute = new WebInvokeAttribute
                        {
                            Method = "GET",
                            UriTemplate = getAttribute.UriTemplate,
                        };
                        if (getAttribute.IsBodyStyleSetExplicitly)
                            invokeAttribute.BodyStyle = getAttribute.BodyStyle;
                        if (getAttribute.IsRequestFormatSetExplicitly)
                            invokeAttribute.RequestFormat = getAttribute.RequestFormat;
                        if (getAttribute.IsResponseFormatSetExplicitly)
                            invokeAttribute.ResponseFormat = getAttribute.ResponseFormat;
                    }
                }

                // Without either attribute, UriTemplate stays null and the host drops this
                // dispatcher.
                if (invokeAttribute != null)
                {
                    WebInvoke = invokeAttribute;
                    UriTemplate = new UriTemplateSlim(invokeAttribute.UriTemplate);
                    // Only bare JSON bodies are handled, so other explicit body styles or formats
                    // are rejected up front.
                    if (invokeAttribute.IsBodyStyleSetExplicitly && invokeAttribute.BodyStyle != WebMessageBodyStyle.Bare)
                        throw new NotSupportedException("WebMessageBodyStyle if set, can only be WebMessageBodyStyle.Bare");
                    if (invokeAttribute.IsRequestFormatSetExplicitly && invokeAttribute.RequestFormat != WebMessageFormat.Json)
                        throw new NotSupportedException("RequestFormat if set, can only be WebMessageFormat.Json");
                    if (invokeAttribute.IsResponseFormatSetExplicitly && invokeAttribute.ResponseFormat != WebMessageFormat.Json)
                        throw new NotSupportedException("ResponseFormat if set, can only be WebMessageFormat.Json");

                    var para = mi.GetParameters();
                    // Each path variable must match a parameter by case-insensitive name, and that
                    // parameter must be a string.
                    foreach (var name in UriTemplate.PathSegmentVariableNames)
                    {
                        var pi = para.FirstOrDefault(x => EqualsIgnoreCase(x.Name, name));
                        if (pi == null)
                            throw new InvalidOperationException($"Operation '{mi.Name}' in contract '{mi.DeclaringType.Name}' has a UriTemplate that expects a parameter named '{name}', but there is no input parameter with that name on the operation.");
                        if (pi.ParameterType != typeof(string))
                            throw new InvalidOperationException($"Operation '{mi.Name}' in contract '{mi.DeclaringType.Name}' has a path variable named '{pi.Name}' which does not have type 'string'.  Variables for UriTemplate path segments must have type 'string'.");
                    }

                    // Query variables need a parameter of the same name, but its type may be
                    // anything PrepareParameters can convert.
                    foreach (var name in UriTemplate.QueryValueVariableNames)
                    {
                        var pi = para.FirstOrDefault(x => EqualsIgnoreCase(x.Name, name));
                        if (pi == null)
                            throw new InvalidOperationException($"Operation '{mi.Name}' in contract '{mi.DeclaringType.Name}' has a UriTemplate that expects a parameter named '{name}', but there is no input parameter with that name on the operation.");
                    }

                    // Parameters not named in the template are body parameters. GET operations may
                    // have none, and other methods may have at most one, because the body is read
                    // as a single unwrapped JSON value.
                    int bodyCount = 0;
                    for (int i = 0; i < para.Length; i++)
                    {
                        var pi = para[i];
                        bool isPath = UriTemplate.PathSegmentVariableNames.Any(x => EqualsIgnoreCase(x, pi.Name));
                        bool isQuery = UriTemplate.QueryValueVariableNames.Any(x => EqualsIgnoreCase(x, pi.Name));
                        if (!isPath && !isQuery)
                        {
                            if (EqualsIgnoreCase(WebInvoke.Method, "GET"))
                                throw new InvalidOperationException($"Operation '{mi.Name}' in contract '{mi.DeclaringType.Name}' uses GET, but also has body parameter '{pi.Name}'. GET operations cannot have a body. Either make the parameter '{pi.Name}' a UriTemplate parameter, or switch from WebGetAttribute to WebInvokeAttribute.");

                            bodyCount++;
                            if (bodyCount > 1)
                                throw new InvalidOperationException($"Operation '{mi.Name}' of contract '{mi.DeclaringType.Name}' specifies multiple request body parameters to be serialized without any wrapper elements. At most one body parameter can be serialized without wrapper elements. Either remove the extra body parameters or set the BodyStyle property on the WebGetAttribute/WebInvokeAttribute to Wrapped.");
                        }
                    }

                    var ca = customAttributes.OfType<CategoryAttribute>().FirstOrDefault();
                    RequireAuthorization = ca?.Category == "RequireAuthorization";
                }
            }

            public UriTemplateMatchSlim Match(HttpListenerRequest request)
            {
                // The HTTP method is compared before the URL, so a path that matches under another
                // verb yields no match.
                if (!EqualsIgnoreCase(request.HttpMethod, WebInvoke.Method))
                    return null;

                return UriTemplate.Match(ServiceHost.serviceBaseUri, request.Url);
            }

            public void Invoke(HttpListenerContext context, UriTemplateMatchSlim match)
            {
                object[] parameters = null;
                try
                {
                    // Conversion failures, such as a malformed Guid, become 400 with the parser's
                    // message; a WebException keeps its own status.
                    parameters = PrepareParameters(context.Request, match);
                }
                catch(Exception ex)
                {
                    if (ex is WebException)
                        throw;
                    throw new WebException(HttpStatusCode.BadRequest, ex.Message);
                }

                // Exceptions thrown by the service method arrive wrapped in
                // TargetInvocationException and are mapped by DispatchWebRequest.
                var returnValue = MethodInfo.Invoke(ServiceHost.serviceInstance, parameters);

                if (MethodInfo.ReturnType == typeof(void))
                {
                    context.Response.ContentLength64 = 0;
                    return;
                }

                if (MethodInfo.ReturnType == typeof(Stream))
                {
                    context.Response.ContentType = "application/octet-stream";
                    // The returned stream is disposed once it has been copied to the response.
                    using (var fromStream = returnValue as Stream)
                    using (var toStream = context.Response.OutputStream)
                    {
                        fromStream.CopyTo(context.Response.OutputStream);
                    }
                }
                else
                {
                    // Non-stream results, including null, are serialized as JSON with an exact
                    // Content-Length.
                    var returnString = (ServiceHost.JsonConvert ?? DataContractJsonConvert.Default).Serialize(returnValue);
                    var buffer = Encoding.UTF8.GetBytes(returnString);
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.ContentLength64 = buffer.Length;
                    using (var s = context.Response.OutputStream)
                        context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                }
            }

            object[] PrepareParameters(HttpListenerRequest request, UriTemplateMatchSlim match)
            {
                var params_ = MethodInfo.GetParameters();
                var parameters = new object[params_.Length];
                for (int i = 0; i < params_.Length; i++)
                {
                    var pi = params_[i];

                    // Only the first value is used when a variable was bound more than once.
                    var s = match.BoundVariables.GetValues(pi.Name)?.FirstOrDefault();
                    if (s != null)
                    {
                        if (pi.ParameterType == typeof(TimeSpan))
                        {
                            TimeSpan t;
                            // Tries the TimeSpan format first, for example "00:05:00", then the
                            // XML duration form, for example "PT5M".
                            if (!TimeSpan.TryParse(s, out t))
                                t = XmlConvert.ToTimeSpan(s);
                            parameters[i] = t;
                        }
                        else if (pi.ParameterType == typeof(Guid))
                        {
                            parameters[i] = XmlConvert.ToGuid(s);
                        }
                        else if (pi.ParameterType == typeof(DateTimeOffset))
                        {
                            // Parsed with the invariant culture and kept in its round-trip form,
                            // so the offset in the text is preserved.
                            parameters[i] = DateTimeOffset.Parse(s, System.Globalization.CultureInfo.InvariantCulture,
                                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                                DateTimeStyles.AllowInnerWhite | DateTimeStyles.RoundtripKind);
                        }
                        else if (pi.ParameterType == typeof(byte[]))
                        {
                            parameters[i] = Convert.FromBase64String(s);
                        }
                        else if (pi.ParameterType == typeof(Uri))
                        {
                            parameters[i] = new Uri(s, UriKind.RelativeOrAbsolute);
                        }
                        else
                        {
                            // Other types go through Convert.ChangeType with the invariant
                            // culture, so "1.5" becomes the double 1.5 regardless of the server
                            // locale.
                            parameters[i] = Convert.ChangeType(s, pi.ParameterType, CultureInfo.InvariantCulture);
                        }
                    }
                    else if (match.Template.QueryValueVariableNames.Any(x => EqualsIgnoreCase(x, pi.Name)))
                    {
                        // A query variable left out of the URL becomes the type's default, for
                        // example 0 for int or null for string.
                        parameters[i] = DefaultValue(pi.ParameterType);
                    }
                    else
                    {
                        // For GET and HEAD, the constructor already ruled out body parameters, so
                        // reaching this point means a template value was not bound.
                        if (EqualsIgnoreCase(WebInvoke.Method, "GET") ||
                            EqualsIgnoreCase(WebInvoke.Method, "HEAD"))
                            throw new WebException(HttpStatusCode.BadRequest, $"parameter {pi.Name} is missing.");

                        if (pi.ParameterType == typeof(Stream))
                        {
                            // A Stream parameter receives the raw request body unread.
                            parameters[i] = request.InputStream;
                        }
                        else
                        {
                            if (request.ContentType == "application/xml")
                                throw new WebException(HttpStatusCode.UnsupportedMediaType, "application/xml content not supported");

                            // Disposing the reader also disposes the request's input stream, which
                            // the single-body-parameter rule makes acceptable.
                            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                            {
                                var json = reader.ReadToEnd();
                                // An empty body gives the parameter its default value instead of a
                                // deserialization error.
                                if (string.IsNullOrEmpty(json))
                                {
                                    parameters[i] = DefaultValue(pi.ParameterType);
                                    continue;
                                }

                                parameters[i] = (ServiceHost.JsonConvert ?? DataContractJsonConvert.Default).Deserialize(json, pi.ParameterType);
                            }
                        }
                    }
                }
                return parameters;
            }

            /// <summary>
            /// Reference types get null; value types get their zero-initialized instance, for
            /// example 0 or Guid.Empty.
            /// </summary>
            static object DefaultValue(Type t)
            {
                if (!t.IsValueType)
                    return null;
                return Activator.CreateInstance(t);
            }
        }

        [Serializable]
        class WebException : Exception
        {
            public HttpStatusCode StatusCode { get; }
        
            public WebException(HttpStatusCode code, string message) : base(message)
            {
                StatusCode = code;
            }
        }

        /// <summary>
        /// Fallback serializer built on DataContractJsonSerializer, with a new serializer created
        /// for each call.
        /// </summary>
        class DataContractJsonConvert : IJsonConvert
        {
            public static readonly IJsonConvert Default = new DataContractJsonConvert();

            public object Deserialize(string json, Type type)
            {
                var jsonSerializer = new DataContractJsonSerializer(type);
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    return jsonSerializer.ReadObject(ms);
            }

            public string Serialize(object obj)
            {
                // Null is written as the JSON literal null, because there is no runtime type to
                // build a serializer from.
                if (obj == null)
                    return "null";

                // The runtime type is used, so derived objects serialize their own members rather
                // than those of the declared return type.
                var jsonSerializer = new DataContractJsonSerializer(obj.GetType());
                using (var ms = new MemoryStream())
                {
                    jsonSerializer.WriteObject(ms, obj);
                    // Reads the internal buffer up to Position, which avoids copying the stream
                    // into a new array.
                    return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Position);
                }
            }
        }

        /// <summary>
        /// Carries the authenticated principal for the request being processed on the current
        /// thread.
        /// </summary>
        public sealed class OperationContext : IDisposable
        {
            /// <summary>
            /// Each thread has its own slot, so concurrent requests on different pool threads do
            /// not see each other's principal.
            /// </summary>
            [ThreadStatic]
            static OperationContext current;

            public OperationContext(IPrincipal remoteUser)
            {
                RemoteUser = remoteUser;
                current = this;
            }
        
            public static OperationContext Current => current;

            public IPrincipal RemoteUser { get; }
        
            /// <summary>
            /// Resets the slot to null rather than to any earlier context, so contexts are not
            /// meant to be nested.
            /// </summary>
            public void Dispose()
            {
                current = null;
            }
        }

        /// <summary>
        /// Shared by template, verb and parameter-name comparisons; it is culture-invariant and
        /// case-insensitive.
        /// </summary>
        static bool EqualsIgnoreCase(string first, string second)
        {
            return String.Compare(first, second, StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        /// <summary>
        /// Implemented by the service object when any operation requires authorization.
        /// Authenticate returns null to reject a request, and the header value becomes the 401
        /// challenge.
        /// </summary>
        public interface IAuthenticationProvider
        {
            string GetAuthenticateHeaderValue(Uri requestUri);
            IPrincipal Authenticate(Uri requestUri, NameValueCollection headers);
        }

        /// <summary>
        /// Pluggable through the JsonConvert property; it is used for request bodies, return values
        /// and JSON error messages.
        /// </summary>
        public interface IJsonConvert
        {
            string Serialize(object obj);
            object Deserialize(string json, Type type);
        }
    }

}
