/*
 * Implements the server side of HTTP/1.x for one socket of HttpListener. The constructor sets up
 * the stream and does the TLS handshake when secure. ServeRequests then loops over requests: it
 * parses the request line and headers, answers Expect: 100-continue and gets the body from
 * ReadBody. The loop stops when the client sends no further request or keep-alive ends, and then
 * Close runs. Reads go through a buffered reader, while every write, including each response, goes
 * to the underlying stream.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace ElteLix.IppCore.Net
{
    /// <summary>
    /// Serves the requests of one accepted socket in turn: reads a request (a Content-Length or
    /// chunked body is read whole), hands it to the listener, and waits until its response is
    /// closed before reading the next one on a kept-alive connection.
    /// </summary>
    sealed class HttpConnection
    {
        readonly HttpListener listener;
        readonly Socket socket;
        readonly bool secure;
        readonly Stream stream;
        readonly Stream reader;

        public HttpConnection(HttpListener listener, Socket socket, bool secure, X509Certificate2 certificate)
        {
            this.listener = listener;
            this.socket = socket;
            this.secure = secure;

            // The network stream owns the socket, and with TLS the SslStream owns the network
            // stream. The handshake runs here, so a failed handshake throws from the constructor.
            Stream network = new NetworkStream(socket, true);
            if (secure)
            {
                var ssl = new SslStream(network, false);
                ssl.AuthenticateAsServer(certificate);
                network = ssl;
            }
            stream = network;
            // Reading through anything but this buffer would skip bytes it already holds.
            reader = new BufferedStream(network);
        }

        public void ServeRequests()
        {
            while (true)
            {
                var requestLine = reader.ReadLine();
                if (string.IsNullOrEmpty(requestLine))
                    break;  // the client closed the connection

                // Method, target and version, as in "POST /ipp/print HTTP/1.1"; fewer than three
                // parts throws to the caller.
                var parts = requestLine.Split(' ');
                if (parts.Length < 3)
                    throw new InvalidDataException("Bad HTTP request line: " + requestLine);

                var headers = new WebHeaderCollection();
                // Headers end at the first empty line; a line with no colon, or one starting with
                // a colon, is skipped.
                for (var line = reader.ReadLine(); line.Length > 0; line = reader.ReadLine())
                {
                    var colon = line.IndexOf(':');
                    if (colon > 0)
                        headers.SetInternal(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                }

                // Sent before the body is read, since a client expecting it may hold the body back
                // until then.
                if ((headers["Expect"] ?? "").IndexOf("100-continue", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var proceed = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                    stream.Write(proceed, 0, proceed.Length);
                    stream.Flush();
                }

                var body = ReadBody(headers);
                // Only HTTP/1.1 without Connection: close keeps the connection; an HTTP/1.0
                // request always ends it after one response.
                var keepAlive = parts[2] == "HTTP/1.1" && !string.Equals(headers["Connection"], "close", StringComparison.OrdinalIgnoreCase);

                var request = new HttpListenerRequest(parts[0], parts[1], headers, body,
                    (IPEndPoint)socket.LocalEndPoint, (IPEndPoint)socket.RemoteEndPoint, secure);
                var response = new HttpListenerResponse(stream, keepAlive);
                listener.RegisterContext(new HttpListenerContext(request, response));
                // Blocks until the handler closes the response, so the next request is not read
                // while this one is still being written on the same stream.
                response.WaitForClose();

                if (!response.KeepAlive)
                    break;
            }
            Close();
        }

        public void Close()
        {
            // Closing the stream also closes the socket through the ownership chain; the explicit
            // socket close still runs if that throws.
            try
            {
                stream.Close();
            }
            catch { }
            socket.Close();
        }

        Stream ReadBody(WebHeaderCollection headers)
        {
            var body = new MemoryStream();
            if ((headers["Transfer-Encoding"] ?? "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                while (true)
                {
                    // Chunk extensions after ';' are dropped and the size is hex, so "1A;x=y"
                    // gives 26 bytes; bad hex throws FormatException.
                    var sizeLine = reader.ReadLine().Split(';')[0].Trim();
                    var size = Convert.ToInt32(sizeLine, 16);
                    if (size == 0)
                    {
                        // trailer headers up to the empty line
                        while (reader.ReadLine().Length > 0) { }
                        break;
                    }
                    reader.OffLoadTo(body, size);
                    // Consumes the line end that follows each chunk's data.
                    reader.ReadLine();
                }
            }
            else if (long.TryParse(headers["Content-Length"], out var length) && length > 0)
            {
                // Reached only without chunked encoding and with a positive length; a length above
                // int.MaxValue throws OverflowException, and a missing or unparsable one leaves
                // the body empty.
                reader.OffLoadTo(body, checked((int)length));
            }
            // Rewound so the handler reads the body from its start.
            body.Position = 0;
            return body;
        }
    }
}
