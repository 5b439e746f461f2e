/*
 * Holds a single url as IRestData. Both conversion methods throw NotSupportedException. Dispose,
 * called explicitly or from the finalizer, nulls the url once under the disposed flag.
 */
using System;

namespace Syvatec.Forms.Models
{
    public class jsonUploadFile:IRestData
    {
        private bool disposed;

        public string url { get; set; }

        public T[] ToArray<T>()
        {
            throw new NotSupportedException();
        }

        public T ToValue<T>()
        {
            throw new NotSupportedException();
        }

        protected virtual void Dispose(bool b)
        {
            if (!disposed)
            {
                url = null;
                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~jsonUploadFile()
        {
            Dispose(false);
        }
    }
}
