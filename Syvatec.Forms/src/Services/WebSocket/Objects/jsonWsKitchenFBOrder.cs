namespace Syvatec.Forms.Services.WebSocket.Objects
{
    public class jsonWsKitchenFBOrder : jsonWsMessage
    {
        private bool disposed = false;
        public kitchenfborder kitchenfborder { get; set; }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The base envelope is disposed first; the flag then keeps kitchenfborder from
            // being disposed twice on repeat calls.
            if (!this.disposed)
            {
                // With disposing false the order is only dereferenced, not disposed; the flag
                // blocks a second disposal.
                if (disposing)
                {
                    kitchenfborder?.Dispose();
                }
                kitchenfborder = null;
                disposed = true;
            }
        }
    }
}
