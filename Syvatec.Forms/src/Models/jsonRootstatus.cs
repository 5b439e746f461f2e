/*
 * Wraps a jsonRoot, which in turn wraps a status, forming a disposal chain. Explicit Dispose
 * disposes root, which disposes its status, while the finalizer path only clears the reference.
 */
using System;
using Newtonsoft.Json;

namespace Syvatec.Forms.Models
{
    public class jsonRootstatus : IDisposable
    {
        private bool disposed;
        public jsonRoot root { get; set; }
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    root?.Dispose();
                }
                root = null;
                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~jsonRootstatus()
        {
            Dispose(false);
        }
    }
}
