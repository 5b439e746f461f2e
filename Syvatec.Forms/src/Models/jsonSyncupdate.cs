/*
 * Holds one sync row: the record id, an optional deleted flag and date, and positional values
 * whose order each model's ToSyncJson sets.
 */
using System;

namespace Syvatec.Forms.Models
{
    public class jsonSyncupdate
    {
        public string id { get; set; }
        public bool? deleted { get; set; }
        public DateTime? date { get; set; }
        public object[] values { get; set; }
    }
}
