/*
 * Message type that carries a change_notify payload and disposes that payload along with the base
 * message.
 */
namespace Syvatec.Forms.Services.WebSocket.Objects
{
    public class jsonWsSyncOffline : jsonWsMessage
    {
        private bool disposed = false;

        public change_notify change_notify { get; set; }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The flag makes repeat Dispose calls do nothing here, though the base Dispose still
            // runs each time.
            if (!disposed)
            {
                if (disposing)
                {
                    if (this.change_notify != null) { this.change_notify.Dispose(); }
                }

                this.change_notify = null;

                disposed = true;
            }
        }
    }
}
