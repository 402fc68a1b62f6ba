/*
 * Event payload carrying the IPP message a client is about to send or has just received.
 */
using System;
namespace ElteLix.IppCore.Client
{

    public class IppClientMessageEventArgs : EventArgs
    {
        public IppMessage Message { get; set; }
    }
}
