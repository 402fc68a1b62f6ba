/*
 * Nothing in this base sets _innerWebSocket or moves the state to Connected, so a derived class
 * must do both before sends work; StartReceiver then runs the receive loop. The state is changed
 * only by interlocked operations. It moves from Connected to Disconnecting to Disconnected, or to
 * Disposed at any time. Which side wins the move to Disconnecting decides whether CloseAsync or
 * the receive loop sends the close frame. A semaphore keeps data frames and the close frame from
 * overlapping.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    /// <summary>
    /// One WebSocket connection over a System.Net.WebSockets.WebSocket: sends one message at a time,
    /// receives on a background loop and reports messages, close and errors through events.
    /// </summary>
    public abstract class WebSocketBase : IWebSocket, IDisposable
    {
        /// <summary>
        /// Kept as an int so Interlocked and Volatile can act on it; it holds a WebSocketBaseState
        /// value.
        /// </summary>
        protected int _state = (int)WebSocketBaseState.Idle;
        protected WebSocket _innerWebSocket;
        /// <summary>
        /// Allows one SendAsync or CloseOutputAsync in flight at a time, since a
        /// System.Net.WebSockets.WebSocket supports only one outstanding send.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        public event EventHandler<OpenEventArgs> OnOpen;
        public event EventHandler<CloseEventArgs> OnClose;
        public event EventHandler<MessageEventArgs> OnMessage;
        public event EventHandler<ErrorEventArgs> OnError;

        public WebSocketBaseState State
        {
            get { return (WebSocketBaseState)Volatile.Read(ref this._state); }
        }

        public Task SendAsync(string message)
        {
            return this.SendInternalAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text);
        }

        public Task SendAsync(byte[] data)
        {
            return this.SendInternalAsync(data, WebSocketMessageType.Binary);
        }

        /// <summary>
        /// Sends the close frame; OnClose is raised by the receiver once the peer answers it.
        /// </summary>
        public async Task CloseAsync(string reason = null)
        {
            // Only the caller that moves the state from Connected to Disconnecting sends the close
            // frame. A second CloseAsync, or one made after the peer began closing, returns at
            // once.
            if (Interlocked.CompareExchange(ref this._state, (int)WebSocketBaseState.Disconnecting, (int)WebSocketBaseState.Connected) != (int)WebSocketBaseState.Connected)
            {
                return;
            }

            try
            {
                await this.SendCloseAsync(WebSocketCloseStatus.NormalClosure, reason).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed close frame is only logged. The state stays Disconnecting, and how the
                // connection ends is then left to the receive loop.
                Logger.Warning("[WebSocketBase.CloseAsync] {0}", ex.Message);
            }
        }

        public void Dispose()
        {
            // Disposed is set before the socket is disposed, so the receive loop recognises its
            // resulting exception and ends without raising OnError.
            Interlocked.Exchange(ref this._state, (int)WebSocketBaseState.Disposed);
            this._innerWebSocket?.Dispose();
        }

        protected void StartReceiver()
        {
            // The loop runs on a pool thread and is not awaited. Its end shows only as OnClose or
            // OnError.
            Task.Run(this.ReceiveRoutine);
        }

        protected void RaiseOpenEvent()
        {
            this.OnOpen?.Invoke(this, new OpenEventArgs());
        }

        protected void RaiseErrorEvent(Exception ex, string message)
        {
            // A null ex gives a message ending in ": ".
            this.OnError?.Invoke(this, new ErrorEventArgs(message + ": " + ex?.Message, ex));
        }

        private async Task SendInternalAsync(byte[] data, WebSocketMessageType messageType)
        {
            // Sending is refused with InvalidOperationException in every state but Connected,
            // including Idle and Disconnecting.
            if (this.State != WebSocketBaseState.Connected)
            {
                throw new InvalidOperationException("not connected");
            }

            await this._sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The whole array goes out as one message with EndOfMessage set. With
                // CancellationToken.None, a stalled send keeps the lock until the socket fails or
                // is disposed.
                await this._innerWebSocket.SendAsync(new ArraySegment<byte>(data), messageType, true, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                // Released in finally so a failed send does not block every later send and close.
                this._sendLock.Release();
            }
        }

        private async Task SendCloseAsync(WebSocketCloseStatus status, string reason)
        {
            await this._sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // CloseOutputAsync sends the close frame without waiting for the peer's reply; the
                // receive loop takes that reply and finishes the close.
                await this._innerWebSocket.CloseOutputAsync(status, reason, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                this._sendLock.Release();
            }
        }

        private async Task ReceiveRoutine()
        {
            // This 16384-byte buffer is reused for every read. Larger messages are gathered in the
            // MemoryStream, e.g. 40000 bytes read as 16384, 16384 and 7232.
            byte[] buffer = new byte[0x4000];
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result;
                    using (var message = new MemoryStream())
                    {
                        do
                        {
                            result = await this._innerWebSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                            message.Write(buffer, 0, result.Count);
                        }
                        while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);

                        // A close frame ends the read loop even when EndOfMessage is false, so it
                        // is handled before any data is raised.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // A close started by the peer is answered with the same status and reason.
                            if (Interlocked.CompareExchange(ref this._state, (int)WebSocketBaseState.Disconnecting, (int)WebSocketBaseState.Connected) == (int)WebSocketBaseState.Connected)
                            {
                                // Skipped when the state is already Disconnecting, which means
                                // this frame is the peer's reply to CloseAsync.
                                await this.SendCloseAsync(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure, result.CloseStatusDescription).ConfigureAwait(false);
                            }

                            // Moves to Disconnected only from Disconnecting, so a Disposed state
                            // is kept.
                            Interlocked.CompareExchange(ref this._state, (int)WebSocketBaseState.Disconnected, (int)WebSocketBaseState.Disconnecting);
                            this.OnClose?.Invoke(this, new CloseEventArgs(result.CloseStatusDescription));
                            return;
                        }

                        try
                        {
                            // Handlers run on the receive thread, and the next message is not read
                            // until they return. A throwing handler is logged and the connection
                            // goes on.
                            this.OnMessage?.Invoke(this, new MessageEventArgs(result.MessageType, message.ToArray()));
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("[WebSocketBase.ReceiveRoutine] Message handler failed: {0}", ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures caused by Dispose end the loop silently.
                if (this.State == WebSocketBaseState.Disposed)
                {
                    return;
                }

                // Any other failure, such as the peer dropping the connection without a close
                // frame, ends as Disconnected with OnError and no OnClose.
                Interlocked.Exchange(ref this._state, (int)WebSocketBaseState.Disconnected);
                this.RaiseErrorEvent(ex, "Receive Error");
            }
        }
    }
}
