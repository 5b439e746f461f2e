/*
 * Carries a printdocument payload on a jsonWsMessage and disposes it after the base message.
 */
namespace Syvatec.Forms.Services.WebSocket.Objects
{
    public class jsonWsPrintDocument : jsonWsMessage
    {
        /// <summary>
        /// Set once the payload is released, so a second Dispose reaches only the base call.
        /// </summary>
        private bool disposed = false;
        public printdocument printdocument { get; set; }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!this.disposed)
            {
                if (disposing)
                {
                    printdocument?.Dispose();
                }
                printdocument = null;
                disposed = true;
            }
        }
    }
}
