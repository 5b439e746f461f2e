/*
 * Holds board data for a named range: date strings, key and series names, and rows of values
 * carrying a key hash. Dispose nulls name, keys, series and data once, guarded by the disposed
 * flag; fromdate and todate keep their values.
 */
using System;
using Newtonsoft.Json;
using Syvatec.Forms.Extensions;

namespace Syvatec.Forms.Models
{
    public class jsonBoardsdata : IRestData, IDisposable
    {
        private bool disposed;
        public string name { get; set; }
        public string fromdate { get; set; }
        public string todate { get; set; }
        public string[] keys { get; set; }
        public string[] series { get; set; }
        public jsonBoarddata[] data { get; set; }
        protected virtual void Dispose(bool b)
        {
            if (!disposed)
            {
                name = null;
                keys = null;
                series = null;
                data = null;
                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both IRestData conversions throw NotSupportedException, so callers read the properties
        /// directly.
        /// </summary>
        public T[] ToArray<T>()
        {
            throw new NotSupportedException();
        }

        public T ToValue<T>()
        {
            throw new NotSupportedException();
        }

    }
    public class jsonBoarddata
    {
        public int key_hash { get; set; }
        public string[] keys { get; set; }
        /// <summary>
        /// Entries are nullable, so a row can hold empty positions.
        /// </summary>
        public double?[] values { get; set; }
    }
}
