/*
 * Wraps an arbitrary object so it can be returned as IRestData and read back by a cast or as a
 * typed array.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Syvatec.Forms.Models
{
    public class jsonObject : IRestData
    {
        private object _object;
        private bool disposed;
        public jsonObject()
        {
        }

        public jsonObject(object obj)
        {
            _object = obj;
        }

        public T ToValue<T>()
        {
            // A direct cast, so a wrapped value of another type throws InvalidCastException.
            return (T)_object;
        }

        public T[] ToArray<T>()
        {
            if (!(_object is Array)) return null;
            // Returns null unless the wrapped object is an array. Otherwise OfType keeps only
            // elements of type T, so object[] {1, "a", 2} read as int gives {1, 2}.
            return (_object as Array).OfType<T>().ToArray(); ;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Only explicit disposal disposes the wrapped object; the finalizer path just
                // drops the reference.
                if (disposing)
                {
                    if (_object is IDisposable)
                    {
                        (_object as IDisposable)?.Dispose();
                    }
                }
                _object = null;
                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~jsonObject()
        {
            Dispose(false);
        }
    }
}
