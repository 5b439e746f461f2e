/*
 * Carries a callme payload on a jsonWsMessage and releases it on disposal, after the base message
 * is disposed.
 */
namespace Syvatec.Forms.Services.WebSocket.Objects
{
    public class jsonWsCallme : jsonWsMessage
    {
        private bool disposed = false;
        public callme callme { get; set; }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!this.disposed)
            {
                if (disposing)
                {
                    callme?.Dispose();
                }
                // The reference is dropped even when disposing is false, but the payload is only
                // disposed when it is true.
                callme = null;
                disposed = true;
            }
        }
    }
}
