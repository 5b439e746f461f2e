/*
 * Carries an alias list and a nullable delay that starts at zero; disposal, explicit or through
 * the finalizer, sets both to null once.
 */
using System;

namespace Syvatec.Forms.Services.WebSocket.Objects
{
    public class change_notify : IDisposable
    {
        public string[] alias_list { get; set; }
        public int? random_delay { get; set; } = 0;

        private bool disposed;
        
        protected virtual void Dispose(bool b)
        {
            // The flag makes any repeated Dispose call do nothing.
            if (!disposed)
            {
                alias_list = null;
                random_delay = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The fields are already cleared, so the finalizer run is skipped.
            GC.SuppressFinalize(this);
        }

        ~change_notify()
        {
            Dispose(false);
        }
    }
}
