/*
 * Defines the shapes of messages delivered to the client. jsonMessagepolling wraps an array of
 * jsonWsMessage, and each message's Envelope carries routing data such as the message id, the
 * recipients and the method. Recipients names a container and a list of Service entries; each
 * Service has an id and Attribute entries, and each Attribute pairs a name with string values.
 * WebSocketService matches Envelope.method against service handlers and Envelope.messageid against
 * pending registrations. Every class here disposes its child only on an explicit Dispose and nulls
 * its reference fields on either path.
 */
using System;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Models;

namespace Syvatec.Forms.Services.WebSocket.Objects
{
    public class jsonMessagepolling : IRestData
    {
        public jsonWsMessage[] messages { get; set; }

        #region Disposeable pattern
        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    messages?.Dispose();
                }
                messages = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~jsonMessagepolling()
        {
            Dispose(false);
        }
        #endregion

        #region iRestData implementation
        /// <summary>
        /// As in jsonServiceAttributes, both conversions throw for any T, so callers read messages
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
        #endregion
    }

    public class Envelope : IDisposable
    {
        public string authtoken { get; set; }
        /// <summary>
        /// Set for each message in the jsonWsMessage constructor. A WSregister reply carrying the
        /// same id marks the matching service as registered.
        /// </summary>
        public string messageid { get; set; }
        public Recipients recipients { get; set; }
        public DateTime created { get; set; }
        /// <summary>
        /// Neither expireon nor deliveryconfirmation is set by the jsonWsMessage constructor, so
        /// they keep DateTime.MinValue and false unless assigned or read from JSON.
        /// </summary>
        public DateTime expireon { get; set; }
        public bool deliveryconfirmation { get; set; }
        /// <summary>
        /// Selects which subscribed services receive the message: those whose MessageMethod equals
        /// this string. The value WSregister is handled by WebSocketService itself.
        /// </summary>
        public string method { get; set; }

        #region Disposeable pattern
        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    recipients?.Dispose();
                }
                // created and expireon are value types and keep their values after disposal.
                authtoken = null;
                messageid = null;
                recipients = null;
                method = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~Envelope()
        {
            Dispose(false);
        }
        #endregion
    }

    public class Recipients : IDisposable
    {
        public string container { get; set; }
        public Service[] services { get; set; }

        #region Disposeable pattern
        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    services?.Dispose();
                }
                container = null;
                services = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~Recipients()
        {
            Dispose(false);
        }
        #endregion
    }

    /// <summary>
    /// Used as the element type both here in Recipients and in Wsregister.services.
    /// </summary>
    public class Service : IDisposable
    {
        public string id { get; set; }
        public Attribute[] attributes { get; set; }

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
                id = null;
                attributes = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~Service()
        {
            Dispose(false);
        }
        #endregion
    }

    /// <summary>
    /// Inside this namespace the name Attribute binds to this class before System.Attribute, so
    /// code here that writes Attribute gets this type.
    /// </summary>
    public class Attribute : IDisposable
    {
        public string name { get; set; }
        public string[] values { get; set; }

        #region Disposeable pattern
        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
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
        ~Attribute()
        {
            Dispose(false);
        }
        #endregion
    }
}
