/*
 * Carries a picking-list update with a single update_all flag. Disposing only records that it
 * happened, since a bool needs no clearing, and the flag b is not read.
 */
using System;

namespace Syvatec.Forms.Services.WebSocket.Objects
{
    public class pickinglistupdate : IDisposable
    {
        public bool update_all { get; set; }

        #region Disposeable pattern
        private bool disposed = false;

        protected virtual void Dispose(bool b)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~pickinglistupdate()
        {
            Dispose(false);
        }
        #endregion
    }
}
