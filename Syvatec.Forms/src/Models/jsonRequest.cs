/*
 * Holds a request's id, timestamp, command and data model, serialized as a JSON object named
 * request. Dispose clears the strings once and suppresses the finalizer, and if Dispose is never
 * called the finalizer does the same clearing.
 */
using System;
using Newtonsoft.Json;

namespace Syvatec.Forms.Models
{
    [JsonObject("request")]
    public class jsonRequest
    {
        private bool disposed;

        public int requestId { get; set; }

        public DateTime requestDateTime { get; set; }

        public string command { get; set; }

        public string dataModel { get; set; }

        /// <summary>
        /// Only the strings are cleared. requestId and requestDateTime keep their values after
        /// disposal.
        /// </summary>
        protected virtual void Dispose(bool b)
        {
            if (!disposed)
            {
                command = null;
                dataModel = null;
                // Marks cleanup as done, so repeated Dispose calls do nothing.
                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~jsonRequest()
        {
            Dispose(false);
        }
    }
}
