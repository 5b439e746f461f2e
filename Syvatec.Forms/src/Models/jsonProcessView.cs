/*
 * Wraps an array of DynamicObject records that callers read through the records property, since
 * both generic conversions throw NotSupportedException. A disposed flag makes cleanup run once,
 * and Dispose hands the records to SyvatecHelpers.Dispose before clearing them.
 */
using System;
using Newtonsoft.Json;
using Syvatec.Forms.Helpers;

namespace Syvatec.Forms.Models
{
    public class jsonProcessView : IRestData
    {
        private bool disposed;
        public DynamicObject[] records { get; set; }

        public T[] ToArray<T>()
        {
            throw new NotSupportedException();
        }

        public T ToValue<T>()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Records go to SyvatecHelpers.Dispose only on explicit disposal. The finalizer only
        /// drops the array.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (records != null)
                    {
                        SyvatecHelpers.Dispose(records);
                    }
                }
                records = null;

                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer would only repeat work already done here, so it is skipped.
            GC.SuppressFinalize(this);
        }

        ~jsonProcessView()
        {
            Dispose(false);
        }
    }
}
