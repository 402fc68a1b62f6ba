/*
 * Holds one complete received WebSocket message with its frame type and the bytes WebSocketBase
 * assembled from all of its frames. IsText and IsBinary are derived from the stored type.
 */
using System;
using System.Net.WebSockets;
using System.Text;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(WebSocketMessageType messageType, byte[] rawData)
        {
            this.MessageType = messageType;
            this.RawData = rawData;
        }

        public WebSocketMessageType MessageType { get; }

        public bool IsText { get { return this.MessageType == WebSocketMessageType.Text; } }

        public bool IsBinary { get { return this.MessageType == WebSocketMessageType.Binary; } }

        public byte[] RawData { get; }

        /// <summary>
        /// Decodes as UTF-8 whatever the type, so it suits text messages. Invalid byte sequences
        /// become replacement characters.
        /// </summary>
        public string ReadAsString()
        {
            return Encoding.UTF8.GetString(this.RawData);
        }
    }
}
