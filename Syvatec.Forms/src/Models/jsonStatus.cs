/*
 * Status of a call: a code, a description and an elapsed time. Dispose clears the two strings
 * once, and elapsedTime keeps its value. The finalizer invokes the same cleanup with disposing
 * false.
 */
using System;
using Newtonsoft.Json;

namespace Syvatec.Forms.Models
{
    [JsonObject("status")]
    public class jsonStatus
    {
        private bool disposed;

        public string statusCode { get; set; }

        public string statusDescription { get; set; }

        public int elapsedTime { get; set; }

        protected virtual void Dispose(bool b)
        {
            if (!disposed)
            {
                statusCode = null;
                statusDescription = null;
                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~jsonStatus()
        {
            Dispose(false);
        }
    }
}
