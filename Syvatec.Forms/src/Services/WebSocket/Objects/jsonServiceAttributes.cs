/*
 * Models a reply that lists service attributes, each a name with string values, plus a polling
 * number, so it can be passed where IRestData and IRestInterface are expected. Its ToArray and
 * ToValue conversions throw NotSupportedException for every T, so callers must read attributes and
 * polling directly. Disposal goes one level down: the container calls Dispose on its attributes
 * array, and each ServiceAttribute does the same with its values array, in both cases only when
 * disposing is true.
 */
using System;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Models;

namespace Syvatec.Forms.Services.WebSocket.Objects
{
    public class jsonServiceAttributes : IRestData, IRestInterface
    {
        public ServiceAttribute[] attributes { get; set; }
        public int polling { get; set; }

        #region Disposeable pattern
        private bool disposed = false;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    attributes?.Dispose();
                }
                attributes = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~jsonServiceAttributes()
        {
            Dispose(false);
        }
        #endregion

        #region iRestData implementation
        public T[] ToArray<T>()
        {
            throw new NotSupportedException();
        }

        public T ToValue<T>()
        {
            throw new NotSupportedException();
        }
        #endregion
    }

    /// <summary>
    /// Same shape as Attribute in the received-message types, but a separate class, so the two are
    /// not interchangeable.
    /// </summary>
    public class ServiceAttribute : IDisposable
    {
        public string name { get; set; }
        public String[] values { get; set; }

        #region Disposeable pattern
        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Runs only on an explicit Dispose; the finalizer path just nulls name and
                    // values.
                    values?.Dispose();
                }
                name = null;
                values = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~ServiceAttribute()
        {
            Dispose(false);
        }
        #endregion
    }
}
