/*
 * Carries session and caller details around a request, a response and a status object. Explicit
 * Dispose disposes those three children and then nulls every field. The finalizer runs the same
 * method with disposing false, which skips the children and only drops references.
 */
using System;
using Newtonsoft.Json;

namespace Syvatec.Forms.Models
{
    [JsonObject("envelope")]
    public class jsonEnvelope
    {
        private bool disposed;

        public string protocol { get; set; }

        public string sessionId { get; set; }

        public string sessionName { get; set; }

        public string environment { get; set; }

        public string sourceIp { get; set; }

        public string user { get; set; }

        public string sourceAttributes { get; set; }

        public jsonRequest request { get; set; }

        public jsonResponse response { get; set; }

        public jsonStatus status { get; set; }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Children are disposed only on the explicit path, because during finalization
                // they may already have been collected.
                if (disposing)
                {
                    request?.Dispose();
                    response?.Dispose();
                    status?.Dispose();

                }
                protocol = null;
                sessionId = null;
                sessionName = null;
                environment = null;
                sourceIp = null;
                user = null;
                sourceAttributes = null;
                request = null;
                response = null;
                status = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~jsonEnvelope()
        {
            Dispose(false);
        }
    }
}
