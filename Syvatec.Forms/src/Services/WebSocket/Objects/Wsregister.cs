/*
 * Holds the registration payload of a WSregister message: a container name, the services being
 * registered, and whether the server received them. WebSocketService reads receivedbyserver from a
 * server reply to mark a service registered.
 */
using System;
using Syvatec.Forms.Helpers;

namespace Syvatec.Forms.Services.WebSocket.Objects
{
    public class Wsregister : IDisposable
    {
        public string container { get; set; }
        public Service[] services { get; set; }
        public bool receivedbyserver { get; set; }
        #region Disposeable pattern
        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // An array has no Dispose of its own, so this calls an extension from the
                    // Helpers namespace. It runs only on an explicit Dispose; the finalizer path
                    // only nulls the fields.
                    services?.Dispose();
                }
                container = null;
                services = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~Wsregister()
        {
            Dispose(false);
        }
        #endregion
    }
}
