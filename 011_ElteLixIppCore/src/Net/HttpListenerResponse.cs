/*
 * Builds the whole response (status line, headers, body) in memory and writes it to the shared
 * output stream in one go, then sets the closed event that WaitForClose blocks on. Setting that
 * event lets the thread that owns the stream go on only after the handler has finished with it.
 * Until Close runs, every property is only stored, and nothing goes to the stream.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ElteLix.IppCore.Net
{
    /// <summary>
    /// The response is sent whole on Close: status line, headers, then the body given to Close.
    /// The connection waits for that before it reads the next request.
    /// </summary>
    public sealed class HttpListenerResponse
    {
        readonly Stream output;
        /// <summary>
        /// Set in the finally block, so a failed write still releases WaitForClose. It also makes
        /// any later Close return at once.
        /// </summary>
        readonly ManualResetEventSlim closed = new ManualResetEventSlim(false);

        internal HttpListenerResponse(Stream output, bool keepAlive)
        {
            this.output = output;
            KeepAlive = keepAlive;
            StatusCode = (int)HttpStatusCode.OK;
            Headers = new WebHeaderCollection();
        }

        public int StatusCode { get; set; }
        public string ContentType { get; set; }
        public long ContentLength64 { get; set; }
        public WebHeaderCollection Headers { get; private set; }
        public bool KeepAlive { get; set; }

        public void Close()
        {
            // Sends an empty body, so the head carries Content-Length: 0.
            Close(new byte[0], true);
        }

        /// <summary>
        /// A second Close does nothing. Write errors end the connection, not the caller.
        /// </summary>
        public void Close(byte[] responseEntity, bool willBlock)
        {
            if (closed.IsSet)
                return;
            try
            {
                var head = new StringBuilder();
                // Other codes use the enum name as the reason phrase, so 404 gives "HTTP/1.1 404
                // NotFound". A code with no enum member prints its number twice, as in "299 299".
                head.AppendFormat("HTTP/1.1 {0} {1}\r\n", StatusCode, StatusCode == 200 ? "OK" : ((HttpStatusCode)StatusCode).ToString());
                if (ContentType != null)
                    head.AppendFormat("Content-Type: {0}\r\n", ContentType);
                // The length is taken from responseEntity. ContentLength64 is not read here.
                head.AppendFormat("Content-Length: {0}\r\n", responseEntity.Length);
                head.AppendFormat("Connection: {0}\r\n", KeepAlive ? "keep-alive" : "close");
                foreach (string key in Headers.AllKeys)
                    head.AppendFormat("{0}: {1}\r\n", key, Headers[key]);
                head.Append("\r\n");

                var headBytes = Encoding.ASCII.GetBytes(head.ToString());
                output.Write(headBytes, 0, headBytes.Length);
                output.Write(responseEntity, 0, responseEntity.Length);
                output.Flush();
            }
            catch (Exception e)
            {
                // Cleared so that code reading KeepAlive after Close sees that this connection
                // should not carry another request.
                KeepAlive = false;
                Logger.Log("[HttpListenerResponse.Close] failed to send the response: {0}", e.Message);
            }
            finally
            {
                closed.Set();
            }
        }

        internal void WaitForClose()
        {
            closed.Wait();
        }
    }
}
