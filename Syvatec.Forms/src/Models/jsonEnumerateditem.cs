/*
 * Name, integer value and label that can be disposed; Dispose clears all three once, setting value
 * to zero, and repeated calls do nothing because the disposed flag is already set.
 */
using System;
using Newtonsoft.Json;

namespace Syvatec.Forms.Models
{
    public class jsonEnumerateditem : IDisposable
    {
        private bool disposed;

        public string name { get; set; }

        public int value { get; set; }

        public string label { get; set; }

        protected virtual void Dispose(bool b)
        {
            if (!disposed)
            {
                name = null;
                value = 0;
                label = null;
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
