/*
 * Top-level reply shape: a success flag, a message, a data payload, an error and an envelope, plus
 * the raw text. Explicit disposal disposes error and envelope. Data is set to null without being
 * disposed, so whoever owns it must dispose it separately.
 */
using System;
using Newtonsoft.Json;

namespace Syvatec.Forms.Models
{
    public class jsonRootobject: IDisposable
    {
        private bool disposed;

        public bool success { get; set; }

        public string message { get; set; }

        public IRestData data { get; set; }

        public jsonError error { get; set; }

        public jsonEnvelope envelope { get; set; }

        /// <summary>
        /// Excluded from serialization, so it is never read from or written to the JSON.
        /// </summary>
        [JsonIgnore]
        public string raw { get; set; }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    error?.Dispose();
                    envelope?.Dispose();
                }
                message = null;
                data = null;
                error = null;
                envelope = null;
                raw = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~jsonRootobject()
        {
            Dispose(false);
        }
    }
}
