/*
 * IRestData for an enrollment validation reply: status and error text, detail entries, follow-up
 * actions and a require_confirm_email flag. Dispose only drops references and runs once.
 */
using System;
using Syvatec.Forms.Models;

namespace AlreRa.Forms.Models
{
    public class jsonValidateenrollment : IRestData
    {
        private bool disposed;
        public string status { get; set; }
        public string error { get; set; }
        public jsonDetail[] detail { get; set; }
        public jsonAction[] actions { get; set; }

        public bool require_confirm_email { get; set; }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // The arrays are dropped without disposing their items, and require_confirm_email
                // keeps its value.
                detail = null;
                status = null;
                error = null;
                actions = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public T[] ToArray<T>()
        {
            throw new NotImplementedException();
        }

        public T ToValue<T>()
        {
            throw new NotImplementedException();
        }
    }
}
