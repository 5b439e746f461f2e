/*
 * Wraps a single status object. Explicit Dispose disposes that status before dropping it, while
 * the finalizer path only drops the reference. The flag makes repeated calls do nothing.
 */
using System;

namespace Syvatec.Forms.Models
{
    public class jsonRoot : IDisposable
    {
        private bool disposed;
        public jsonStatus status { get; set; }
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    status?.Dispose();
                }
                status = null;
                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~jsonRoot()
        {
            Dispose(false);
        }
    }
}
