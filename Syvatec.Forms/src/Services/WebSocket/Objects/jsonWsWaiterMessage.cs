/*
 * Message type that carries a waitermessage payload and releases it when the message is disposed.
 */
namespace Syvatec.Forms.Services.WebSocket.Objects
{
    public class jsonWsWaiterMessage : jsonWsMessage
    {
        private bool disposed = false;

        public waitermessage waitermessage { get; set; }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!disposed)
            {
                if (disposing)
                {
                    if (this.waitermessage != null) { this.waitermessage.Dispose(); }
                }

                // The reference is cleared on both paths, but the payload itself is disposed only
                // when disposing is true.
                this.waitermessage = null;

                disposed = true;
            }
        }
    }
}
