/*
 * Carries a call request payload made of a message text, an operator, a device and a managed flag.
 * Disposing through either path nulls the three strings.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.CompilerServices;

namespace Syvatec.Forms.Services.WebSocket.Objects
{
    public class callme : IDisposable
    {
        public string message { get; set; }

        /// <summary>
        /// The @ only escapes the C# keyword; the JSON key is plain operator.
        /// </summary>
        [JsonProperty("operator")]
        public string @operator { get; set; }
        public string device { get; set; }
        public bool managed { get; set; }

        #region Disposeable pattern
        private bool disposed = false;

        /// <summary>
        /// The flag is not read, so Dispose and the finalizer clear the same fields. managed is a
        /// value type and is left as it is.
        /// </summary>
        protected virtual void Dispose(bool b)
        {
            if (!disposed)
            {
                message = null;
                @operator = null;
                device = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~callme()
        {
            Dispose(false);
        }
        #endregion
    }
}
