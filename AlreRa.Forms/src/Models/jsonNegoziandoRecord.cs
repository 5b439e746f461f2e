/*
 * Pairs an array of jsonProperty descriptors with a dynamic data object. Dispose releases the data
 * object and clears both references, and only the first call has any effect.
 */
using System;
using Syvatec.Forms.Models;

namespace AlreRa.Forms.Models
{
    public class jsonNegoziandoRecord : IRestData, IDisposable
    {
        private bool disposed;

        public jsonProperty[] properties { get; set; }
        public DynamicObject data { get; set; }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Only data is disposed here. The properties array is dropped without
                    // disposing its items.
                    data?.Dispose();
                }
                properties = null;
                data = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public T[] ToArray<T>()
        {
            throw new NotImplementedException();
        }

        public T ToValue<T>()
        {
            throw new NotImplementedException();
        }
    }
}
