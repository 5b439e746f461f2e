/*
 * Error code and message from a response. Dispose clears only the message and leaves code
 * readable, and the finalizer takes the same path with disposing false.
 */
using System;
using Newtonsoft.Json;

namespace Syvatec.Forms.Models
{
    [JsonObject("error")]
    public class jsonError: IDisposable
    {
        private bool disposed;

        public int code { get; set; }

        public string message { get; set; }

        protected virtual void Dispose(bool b)
        {
            if (!disposed)
            {
                message = null;
                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~jsonError()
        {
            Dispose(false);
        }

    }
}
