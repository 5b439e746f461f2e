/*
 * Response metadata: an identifier, a timestamp and a data model string. Dispose, whether called
 * explicitly or from the finalizer, clears only dataModel and sets the flag so later calls do
 * nothing.
 */
using System;
using Newtonsoft.Json;

namespace Syvatec.Forms.Models
{
    [JsonObject("response")]
    public class jsonResponse
    {
        private bool disposed;

        public int responseId { get; set; }

        public DateTime responseDateTime { get; set; }

        public string dataModel { get; set; }

        protected virtual void Dispose(bool b)
        {
            if (!disposed)
            {
                dataModel = null;
                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~jsonResponse()
        {
            Dispose(false);
        }
    }
}
