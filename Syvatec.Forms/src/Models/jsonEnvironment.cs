/*
 * Describes an environment returned by the service: its name, the list of available environments,
 * version and upgrade details, and a settings string. Dispose follows the usual pattern with a
 * disposed flag, so a second call does nothing. The finalizer calls it with disposing false.
 */
using System;
using Newtonsoft.Json;
using Syvatec.Forms.Helpers;

namespace Syvatec.Forms.Models
{
    [JsonObject("environment")]
    public class jsonEnvironment : IRestData, IDisposable
    {
        private bool disposed;
        public string envName { get; set; }

        public string[] envList { get; set; }

        public string type { get; set; }

        public string version { get; set; }

        public string toupgrade { get; set; }

        public string apk { get; set; }

        public string settings { get; set; }

        /// <summary>
        /// Neither IRestData conversion is supported; both throw NotSupportedException, so
        /// consumers read the fields directly.
        /// </summary>
        public T[] ToArray<T>()
        {
            throw new NotSupportedException();
        }

        public T ToValue<T>()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// envList goes to SyvatecHelpers.Dispose only on explicit disposal. The finalizer path
        /// must not reach into other objects, so it only drops the references.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (envList != null)
                    {
                        SyvatecHelpers.Dispose(envList);
                    }
                }
                envName = null;
                envList = null;
                type = null;
                version = null;
                toupgrade = null;
                apk = null;
                settings = null;
                // Set last, after every field is cleared, so the body runs at most once.
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~jsonEnvironment()
        {
            Dispose(false);
        }
    }
}
