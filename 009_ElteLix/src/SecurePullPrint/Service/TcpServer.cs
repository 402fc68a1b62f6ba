/*
 * Accepts local TCP connections on a configurable port and hands each received chunk to a
 * TcpParser, sending back whatever bytes the parser returns. The accept callback re-arms itself
 * and wraps each accepted socket in a Sender, which runs its own receive loop and removes itself
 * from the shared list when closed. StopListening closes the listener and waits on an event that
 * the accept callback sets once it sees the listener gone. It then closes every remaining Sender
 * under the list lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
    internal sealed class TcpServer : IDisposable
    {
        private Socket listener;
        private TcpParser parser;
        private int port;
        private object lockObject = new object();
        private List<Sender> senders = new List<Sender>();
        /// <summary>
        /// Set by OnAccept when the accept loop ends; StopListening blocks on it before closing the
        /// senders.
        /// </summary>
        private AutoResetEvent stopListeningEvent = new AutoResetEvent(false);

        public TcpServer(int port, TcpParser parser)
        {
            this.port = port;
            this.parser = parser;
        }

        public void Dispose()
        {
            StopListening();
        }

        private class Sender
        {
            private Socket socket;
            private TcpServer parent;
            private TcpParser parser;

            /// <summary>
            /// The same receive buffer is reused for every read on this connection; each read
            /// copies out only the bytes received.
            /// </summary>
            private byte[] inBuff = new byte[69632];

            public Sender(Socket socket, TcpParser parser, TcpServer parent)
            {
                this.parent = parent;
                this.socket = socket;
                this.parser = parser;
                StartReceive();
            }

            private void StartReceive()
            {
                if (socket != null)
                {
                    // The receive loop starts from the constructor, so a Sender is already
                    // receiving before it is added to the server's list.
                    socket.BeginReceive(inBuff, 0, inBuff.Length, SocketFlags.None, OnReceiveComplete, null);
                }
            }

            private void OnReceiveComplete(IAsyncResult iar)
            {
                if (socket != null)
                {
                    try
                    {
                        int numBytesRead = socket.EndReceive(iar);
                        // Reading zero bytes means the peer closed its side.
                        if (numBytesRead == 0)
                        {
                            // connection closed
                            Close();
                        }
                        else
                        {
                            // Use a byte array of right size, rather than incomplete block
                            byte[] data = new byte[numBytesRead];
                            Array.Copy(inBuff, 0, data, 0, data.Length);
                            // The parser sees exactly the bytes of this read, which need not line
                            // up with any message boundary.
                            byte[] response = parser.OnReceive(socket, data);
                            // The next receive is posted before the reply is sent, so incoming
                            // data keeps flowing while Send blocks.
                            StartReceive();
                            socket.Send(response);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "[Sender.OnReceiveComplete] Unexpected network error while receiving job: {0}", ex.Message);
                        // close connection on exception
                        Close();
                    }
                }
            }

            public void Close()
            {
                if (socket != null)
                {
                    Socket oldSocket = socket;
                    // The field is cleared before closing, so pending callbacks and repeated Close
                    // calls skip the socket work.
                    socket = null;
                    oldSocket.Close();
                    parser.OnClose(oldSocket);
                }

                // Removal runs even when the socket was already gone.
                parent.RemoveSender(this);
            }
        }

        public void ChangePort(int newPort)
        {
            // Passing the same port does nothing; a different port restarts the listener on it.
            if (newPort != port)
            {
                StopListening();
                port = newPort;
                StartListening();
            }
        }

        public void StartListening()
        {
            Logger.Log("[TcpServer.StartListening] Listening for incoming jobs on port {0}.", port);

            // Just in case we are actually running...
            StopListening();

            // Any running listener has just been torn down. The new one binds to the loopback
            // address only, so only local clients can connect.
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            var endPoint = new IPEndPoint(IPAddress.Loopback, port);
            listener.Bind(endPoint);
            listener.Listen(0);

            // The port is published through ServiceLocator.Registry only after the bind succeeds.
            ServiceLocator.Registry.WriteJobTcpPortForPortMonitor(port);

            listener.BeginAccept(OnAccept, null);
        }

        public void StopListening()
        {
            Socket oldListener;
            lock (lockObject)
            {
                oldListener = listener;
                listener = null;
            }

            if (oldListener != null)
            {
                oldListener.Close();
                // Closing the listener completes the pending accept. The wait lasts until OnAccept
                // has observed that and stopped re-arming.
                stopListeningEvent.WaitOne();

                lock (lockObject)
                {
                    // Runs in reverse order because each Sender.Close calls RemoveSender, which
                    // re-enters this lock on the same thread and removes that entry from the list.
                    for (int i = senders.Count - 1; 0 <= i; i--)
                    {
                        senders[i].Close();
                    }

                    senders.Clear();
                }
            }
        }

        private void OnAccept(IAsyncResult iar)
        {
            // A null listener means StopListening has run, so the loop ends instead of accepting.
            Socket currentListener = listener;
            if (currentListener != null)
            {
                try
                {
                    Socket acceptedListener = currentListener.EndAccept(iar);
                    var sender = new Sender(acceptedListener, parser, this);
                    lock (lockObject)
                    {
                        senders.Add(sender);
                    }

                    // Re-arming only after each accept keeps exactly one accept outstanding at a
                    // time.
                    currentListener.BeginAccept(OnAccept, null);
                }
                catch (ObjectDisposedException)
                {
                    // EndAccept on a closed listener throws ObjectDisposedException, which also
                    // ends the loop.
                    stopListeningEvent.Set();
                }
            }
            else
            {
                stopListeningEvent.Set();
            }
        }

        private void RemoveSender(Sender s)
        {
            lock (lockObject)
            {
                senders.Remove(s);
            }
        }
    }
}
