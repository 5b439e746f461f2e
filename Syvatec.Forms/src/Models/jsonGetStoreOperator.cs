/*
 * Holds one store operator's identity and permission flags, such as discount limits and whether
 * returns, refunds or voids are allowed. It implements IRestData, but both conversion methods
 * throw NotSupportedException here. Dispose nulls only id, code, description and gender; nickname
 * and the flags keep their values.
 */
using System;
using Newtonsoft.Json;

namespace Syvatec.Forms.Models
{
    public class jsonGetstoreoperator: IRestData
    {
        private bool disposed;
        public string id { get; set;} 
        public string code { get; set;} 
        public string description { get; set;} 
        public string gender { get; set;} 
        public string nickname { get; set;} 
        public bool issupervisor { get; set;} 
        public bool allowdiscounts { get; set;} 
        /// <summary>
        /// Declared as decimal, so a value such as 12.5 is held exactly without binary rounding.
        /// </summary>
        public decimal maxdiscountpercentage { get; set;} 
        public bool allowpriceoverride { get; set;} 
        public bool allowoverrideproductserials { get; set;} 
        public bool allowvoidreceipts { get; set;} 
        public bool allowreturns { get; set;} 
        public bool allowrefunds { get; set;} 
        public bool allowblockgiftcards { get; set;} 
        public bool allowdailyclosebatch { get; set;} 
        public bool allowposinitialconfig { get; set;}
                
        protected virtual void Dispose(bool b)
        {
            if (!disposed)
            {
                id = null;
                code = null;
                description = null;
                gender = null;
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
            throw new NotSupportedException();
        }

        public T ToValue<T>()
        {
            throw new NotSupportedException();
        }
    }
}
