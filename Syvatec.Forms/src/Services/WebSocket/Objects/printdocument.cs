/*
 * Carries a print request made of a document, a company and a document URL, all strings. Dispose
 * and the finalizer both null all three, and the flag b is not read.
 */
using System;

namespace Syvatec.Forms.Services.WebSocket.Objects
{
    public class printdocument : IDisposable
    {
        public string document { get; set; }
        public string company { get; set; }
        public string document_url { get; set; }

        #region Disposeable pattern
        private bool disposed = false;

        protected virtual void Dispose(bool b)
        {
            if (!disposed)
            {
                document = null;
                company = null;
                document_url = null;

                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~printdocument()
        {
            Dispose(false);
        }
        #endregion
    }
}
