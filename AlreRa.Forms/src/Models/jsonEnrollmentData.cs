/*
 * Holds an array of jsonSection entries under the JSON object name enrollmentData and releases
 * them once on disposal.
 */
using System;
using Newtonsoft.Json;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Models;

namespace AlreRa.Forms.Models
{
    [JsonObject("enrollmentData")]
    public class jsonEnrollmentdata : IDisposable
    {
        private bool disposed;

        public jsonSection[] properties { get; set; }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;
            if (disposing)
            {
                // Arrays have no Dispose of their own, so this call resolves to an extension
                // method.
                properties?.Dispose();
            }

            properties = null;
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
