/*
 * Dispatches a parsed request by reflection. The constructor gathers T's callable methods once.
 * Process filters them by the request name, takes the first overload whose parameters
 * TryBindParams can fill from the request's params, invokes it on the service, and wraps the
 * return value or the thrown exception in a JsonRpcResponse carrying the request's id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Evritro.Mps.JsonRpc
{
    /// <summary>
    /// Answers JSON-RPC requests by calling the method of T with the request's name on the given
    /// service. A method T does not have gets no answer (null), so the next handler may take it.
    /// </summary>
    public class JsonRpcServiceHost<T> : IJsonRequestHandler
    {
        private readonly T _service;
        private readonly MethodInfo[] _methods;

        public JsonRpcServiceHost(T service)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            this._service = service;
            // Interface methods are added so that members inherited by an interface T, or
            // implemented explicitly by a class T, can also be called. IsSpecialName drops
            // property and event accessors and operators.
            this._methods = typeof(T).GetMethods()
                .Concat(typeof(T).GetInterfaces().SelectMany(i => i.GetMethods()))
                .Where(m => !m.IsSpecialName)
                .ToArray();
        }

        public JsonRpcResponse Process(JsonRpcRequest request)
        {
            // Names are compared ordinally and are case-sensitive, so "echo" does not reach a
            // method named Echo.
            MethodInfo[] candidates = this._methods.Where(m => m.Name == request.Method).ToArray();
            if (candidates.Length == 0)
            {
                return null;
            }

            object[] args = null;
            // Overloads are tried in reflection order. FirstOrDefault stops at the first true, so
            // args holds exactly the values bound for the method that is returned.
            MethodInfo method = candidates.FirstOrDefault(m => TryBindParams(m, request.Params, out args));
            if (method == null)
            {
                Logger.Warning("[JsonRpcServiceHost.Process] Invalid params for {0}", request.Method);
                return ErrorResponse(request, JsonRpcErrorCode.InvalidParams, "Invalid params");
            }

            try
            {
                // Invoke wraps anything the service method throws in TargetInvocationException.
                // Exceptions from Invoke itself or from JToken.FromObject are not caught here.
                object result = method.Invoke(this._service, args);
                return new JsonRpcResponse
                {
                    Id = request.Id,
                    Result = result == null ? null : JToken.FromObject(result)
                };
            }
            catch (TargetInvocationException ex)
            {
                // The inner exception's message is sent back to the client as the ServerError
                // message.
                Exception inner = ex.InnerException ?? ex;
                Logger.Error("[JsonRpcServiceHost.Process] {0} failed: {1}", request.Method, inner.Message);
                return ErrorResponse(request, JsonRpcErrorCode.ServerError, inner.Message);
            }
        }

        private static JsonRpcResponse ErrorResponse(JsonRpcRequest request, JsonRpcErrorCode code, string message)
        {
            return new JsonRpcResponse { Id = request.Id, Error = new JsonRpcError { Code = code, Message = message } };
        }

        /// <summary>
        /// Params are taken by position from an array or by parameter name from an object; a missing
        /// one is allowed only where the parameter is optional.
        /// </summary>
        private static bool TryBindParams(MethodInfo method, JToken @params, out object[] args)
        {
            ParameterInfo[] parameters = method.GetParameters();
            args = new object[parameters.Length];
            JArray array = @params as JArray;
            JObject named = @params as JObject;

            // Params that are neither an array nor an object, such as a bare JSON string, are
            // rejected. So is an array longer than the parameter list: [1,2,3] fails for a
            // two-parameter method.
            if ((array != null && array.Count > parameters.Length) ||
                (@params != null && array == null && named == null))
            {
                return false;
            }

            try
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    // An index past the array's end or a name missing from the object gives null.
                    // With no params at all, named is also null, so every parameter then needs a
                    // default. Name lookup ignores case, so {"Count":1} binds a parameter named
                    // count.
                    JToken value = array != null
                        ? (i < array.Count ? array[i] : null)
                        : named?.GetValue(parameters[i].Name, StringComparison.OrdinalIgnoreCase);

                    // An explicit JSON null is a JValue, not C# null, so it goes to ToObject
                    // rather than to the default value.
                    if (value == null)
                    {
                        if (!parameters[i].HasDefaultValue)
                        {
                            return false;
                        }
                        args[i] = parameters[i].DefaultValue;
                    }
                    else
                    {
                        args[i] = value.ToObject(parameters[i].ParameterType);
                    }
                }
            }
            catch (Exception)
            {
                // A failed conversion makes this overload fail, so Process moves on to the next
                // candidate.
                return false;
            }

            return true;
        }
    }
}
