/*
 * Wraps one dynamic record under the JSON object name "record" and releases it on disposal. The
 * disposed flag makes every Dispose call after the first do nothing.
 */
using System;
using Newtonsoft.Json;
using Syvatec.Forms.Models;
using AlreRa.Forms.ViewModels;

namespace AlreRa.Forms.Models
{
    [JsonObject("record")]
    internal class jsonDataRecord : IRestData, IDisposable
    {
        private bool disposed;

        public DynamicObject record { get; set; }

        protected void Dispose(bool disposing)
        {
            if (disposed) return;
            if (disposing)
            {
                // The record is disposed only on the explicit path, but the reference is cleared
                // either way.
                record?.Dispose();
            }

            record = null;
            disposed = true;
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
