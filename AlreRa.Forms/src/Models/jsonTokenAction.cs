/*
 * IRestData carrying the result, token, status and error of a token action, each kept as
 * deserialized text. Dispose only marks the object as disposed.
 */
using System;
using Syvatec.Forms.Models;

namespace AlreRa.Forms.Models
{
    public class jsonTokenAction : IRestData
    {
        private bool disposed;

        public string result { get; set; }

        public string token { get; set; }

        public string status { get; set; }

        public string error { get; set; }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // No field is cleared, so values stay readable after disposal.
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
