using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Syvatec.Forms.Services.WebSocket.Objects;

namespace Syvatec.Forms.Services.WebSocket
{
    /// <summary>
    /// A service an add-in registers on the WebSocket: its id and attributes (sent in WSregister),
    /// the message method it handles and its handler, and optionally its own polling used while
    /// the socket is down. MessageId and Registered track the server's register reply.
    /// </summary>
    public class WebSocketRegisterClass
    {
        public string Id { get; set; }
        public string MessageMethod { get; set; }
        public string MessageId { get; set; }
        public bool Registered { get; set; }
        public Dictionary<string, string[]> Attributes { get; set; } = new Dictionary<string, string[]>();
        public Action<jsonWsMessage> Engage { get; set; }
        public Func<Task<jsonWsMessage[]>> CustomPolling { get; set; }
    }
}
