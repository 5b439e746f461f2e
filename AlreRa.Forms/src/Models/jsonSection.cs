/*
 * Groups jsonProperty descriptors under a section name, together with a defaultprivacysection
 * value. Dispose releases the properties array once and then clears the references.
 */
using System;
using Syvatec.Forms.Helpers;

namespace AlreRa.Forms.Models
{
    public class jsonSection : IDisposable
    {
        private bool disposed;
        public string section { get; set; }
        public string defaultprivacysection { get; set; }
        public jsonProperty[] properties { get; set; }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The properties array is released through an extension method, because arrays
                    // have no Dispose of their own.
                    properties?.Dispose();
                }
                properties = null;
                section = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
