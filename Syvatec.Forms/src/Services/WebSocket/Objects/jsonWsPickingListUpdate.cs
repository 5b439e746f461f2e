/*
 * Carries a pickinglistupdate payload on a jsonWsMessage; Dispose handles the base first, then the
 * payload once, and the disposed flag makes later calls skip the payload.
 */
namespace Syvatec.Forms.Services.WebSocket.Objects
{
    public class jsonWsPickingListUpdate : jsonWsMessage
    {
        private bool disposed = false;
        public pickinglistupdate pickinglistupdate { get; set; }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!this.disposed)
            {
                if (disposing)
                {
                    pickinglistupdate?.Dispose();
                }
                pickinglistupdate = null;
                disposed = true;
            }
        }
    }
}
