/*
 * Base type for every websocket message. It holds the Envelope and, through the JsonSubtypes
 * converter, decides which derived message class a JSON text becomes. Each new message gets its
 * own envelope with a fresh GUID message id, a UTC creation time and a fixed token. Disposing the
 * message disposes that envelope.
 */
using JsonSubTypes;
using Newtonsoft.Json;
using System;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Services.WebSocket.Interfaces;

namespace Syvatec.Forms.Services.WebSocket.Objects
{
    /// <summary>
    /// The subtype is chosen by which top-level property the JSON has. For example, a
    /// kitchenfborder property yields jsonWsKitchenFBOrder, and a WSregister property yields
    /// jsonWsRegister, which WebSocketService casts to.
    /// </summary>
    [JsonConverter(typeof(JsonSubtypes))]
    [JsonSubtypes.KnownSubTypeWithProperty(typeof(jsonWsWaiterMessage), "waitermessage")]
    [JsonSubtypes.KnownSubTypeWithProperty(typeof(jsonWsKitchenFBOrder), "kitchenfborder")]
    [JsonSubtypes.KnownSubTypeWithProperty(typeof(jsonWsCallme), "callme")]
    [JsonSubtypes.KnownSubTypeWithProperty(typeof(jsonWsPrintDocument), "printdocument")]
    [JsonSubtypes.KnownSubTypeWithProperty(typeof(jsonWsPickingListUpdate), "pickinglistupdate")]
    [JsonSubtypes.KnownSubTypeWithProperty(typeof(jsonWsSyncOffline), "change_notify")]
    [JsonSubtypes.KnownSubTypeWithProperty(typeof(jsonWsRegister), "WSregister")]
    public class jsonWsMessage : IDisposable
    {
        private const string WsAuthToken = "00000000-0000-0000-0000-000000000000";

        public jsonWsMessage()
        {
            this.envelope = new Envelope
            {
                authtoken = WsAuthToken,
                messageid = Guid.NewGuid().ToString(),
                created = DateTime.UtcNow,
            };
        }

        public Envelope envelope { get; set; }

        #region Disposeable pattern
        private bool disposed = false;

        /// <summary>
        /// Derived messages override this and call it first, as jsonWsKitchenFBOrder does, so the
        /// envelope is released before their own payload.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    envelope?.Dispose();
                }
                envelope = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~jsonWsMessage()
        {
            Dispose(false);
        }
        #endregion
    }
}
