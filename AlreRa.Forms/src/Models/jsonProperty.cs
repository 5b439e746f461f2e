/*
 * Carries one property descriptor deserialized from JSON. It holds name and label text, type, list
 * and primitive text, a numeric Length and Decimals, text bounds, and optional enumerated items.
 * Dispose releases the items and resets the fields.
 */
using System;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Models;

namespace AlreRa.Forms.Models
{
    public class jsonProperty : IDisposable
    {
        private bool disposed;

        public string name { get; set; }
        public string label { get; set; }
        public string mandatory { get; set; }
        public string remark { get; set; }
        public string Type { get; set; }
        public string List { get; set; }
        public string Primitive { get; set; }
        public int Length { get; set; }
        public int Decimals { get; set; }
        /// <summary>
        /// Bounds are kept as text, so any numeric comparison needs a parse first.
        /// </summary>
        public string MinValue { get; set; }
        public string MaxValue { get; set; }
        public string Enumerated { get; set; }
        public jsonEnumerateditem[] items { get; set; }
        public string EnumeratedValues { get; set; }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Arrays have no Dispose of their own, so this is an extension method, and it
                    // runs only on the explicit path.
                    items?.Dispose();
                }
                name = null;
                label = null;
                mandatory = null;
                Type = null;
                List = null;
                Primitive = null;
                // Numeric fields go back to 0, their default, while the text fields become null.
                Length = 0;
                Decimals = 0;
                MinValue = null;
                MaxValue = null;
                Enumerated = null;
                items = null;
                EnumeratedValues = null;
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
