/*
 * Builds a registration message that announces one service and its attributes for a named
 * container. The parameterless constructor leaves an empty Wsregister to fill in. The other
 * constructor sets envelope fields and builds the payload. Disposal releases the payload before
 * the base message.
 */
using System.Collections.Generic;
using System.Linq;

namespace Syvatec.Forms.Services.WebSocket.Objects
{
    public class jsonWsRegister : jsonWsMessage
    {
        private bool disposed = false;

        public jsonWsRegister()
        {
            this.WSregister = new Wsregister();
        }
        public jsonWsRegister(string service_id, Dictionary<string,string[]> service_attributes, string environmentname)
        {
            // Expiry is two hours after the envelope's creation time; for example, created at
            // 10:00 gives expireon 12:00.
            this.envelope.expireon = envelope.created.AddHours(2);
            this.envelope.deliveryconfirmation = true;
            this.envelope.method = "WSregister";
            Wsregister wsregister = new Wsregister();
            wsregister.container = environmentname;
            Service service = new Service();
            service.id = service_id;
            // Each dictionary entry becomes one Attribute, with the key as name and the string
            // array as values; a null dictionary makes Select throw.
            service.attributes = service_attributes.Select(i => new Attribute {  name=i.Key,values=i.Value}).ToArray();
            wsregister.services = new Service[] { service };
            this.WSregister = wsregister;
        }


        public Wsregister WSregister { get; set; }

        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    WSregister?.Dispose();
                }
                WSregister = null;
                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
