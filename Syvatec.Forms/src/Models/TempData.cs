/*
 * Plain record, not stored in Realm, of a named item with its id, parent id, deleted flag and
 * change time.
 */
namespace Syvatec.Forms.Models
{
    using System;

    public class TempData
    {
        public string Name { get; set; }

        public string Id { get; set; }

        public string ParentId { get; set; }

        public bool Deleted { get; set; } = false;

        public DateTimeOffset ModifyDate { get; set; }
    }
}
