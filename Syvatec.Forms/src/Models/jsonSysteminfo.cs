/*
 * System settings from the service: a log switch, an incremental search count and a websocket
 * address. Dispose clears only the address, and the finalizer reuses that path.
 */
using System;
using Newtonsoft.Json;

namespace Syvatec.Forms.Models
{
    [JsonObject("systemInfo")]
    public class jsonSysteminfo: IRestData
    {
        private bool disposed;

        public bool logEnabled { get; set; }

        public int incrementalsearchCount { get; set; }

        public string websocketurl { get; set; }

        protected virtual void Dispose(bool b)
        {
            if (!disposed)
            {
                websocketurl = null;
                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~jsonSysteminfo()
        {
            Dispose(false);
        }

        /// <summary>
        /// IRestData conversions are not supported here; both throw NotSupportedException.
        /// </summary>
        public T[] ToArray<T>()
        {
            throw new NotSupportedException();
        }

        public T ToValue<T>()
        {
            throw new NotSupportedException();
        }
    }
}
