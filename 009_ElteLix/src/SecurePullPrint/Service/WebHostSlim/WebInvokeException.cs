/*
 * An exception that carries an HTTP status code as an int. When no message is given, it uses the
 * status code's enum name instead, so 404 becomes "NotFound". The serialization constructor reads
 * back the StatusCode value that GetObjectData stores under the same name.
 */
using System;
using System.Net;
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service.WebHostSlim {
    [Serializable]
    public class WebInvokeException : Exception {
        public const string CloudServerError = "CloudServerError";
        public int StatusCode { get; }

        public WebInvokeException(int statusCode, string message = null, Exception innerException = null) : base(message ?? $"{(HttpStatusCode)statusCode}", innerException) {
            StatusCode = statusCode;
        }

        protected WebInvokeException(SerializationInfo info, StreamingContext context) : base(info, context) {
            StatusCode = (int)info.GetValue(nameof(StatusCode), typeof(int));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);
            info.AddValue(nameof(StatusCode), StatusCode);
        }
    }
}
