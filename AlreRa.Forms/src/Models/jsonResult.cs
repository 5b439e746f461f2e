/*
 * IRestData carrying a single integer result. Dispose only sets the disposed flag, since there is
 * nothing to release.
 */
using System;
using Syvatec.Forms.Models;

namespace AlreRa.Forms.Models
{
    public class jsonResult : IRestData
    {
        private bool disposed;
        public int result { get; set; }

        protected virtual void Dispose(bool disposing)
        {
            // Only the flag changes; result keeps its value after disposal.
            if (!disposed)
            {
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
