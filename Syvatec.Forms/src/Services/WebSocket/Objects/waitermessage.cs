/*
 * Models an operation name with an array of message and recipient entries. Disposing the outer
 * object hands the entry array to a shared helper, then nulls its own fields. Each entry clears
 * its two strings the same way, and the disposed flags make a second call do nothing.
 */
using System;

namespace Syvatec.Forms.Services.WebSocket.Objects
{
    public class waitermessage : IDisposable
    {
        public String operation { get; set; }
        public waitermessage_data[] data { get; set; }

        private bool disposed;
        
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Runs only on an explicit Dispose call, because during finalization the entry
                // objects may already have been finalized.
                if (disposing)
                {
                    if (data != null)
                    {
                        Helpers.SyvatecHelpers.Dispose(data);
                    }
                }

                operation = null;
                data = null;

                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~waitermessage()
        {
            Dispose(false);
        }

    }

    public class waitermessage_data : IDisposable
    {
        public String message { get; set; }
        public String recipient { get; set; }

        private bool disposed;

        protected virtual void Dispose(bool b)
        {
            if (!disposed)
            {
                message = null;
                recipient = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~waitermessage_data()
        {
            Dispose(false);
        }


    }
}
