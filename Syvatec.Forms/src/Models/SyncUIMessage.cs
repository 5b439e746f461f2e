namespace Syvatec.Forms.Models
{
    /// <summary>
    /// Payload of the "SyncUI" message: a table, its state and its download progress (0 to 1).
    /// </summary>
    public class SyncUIMessage
    {
        public string Name { get; set; }
        public SyncStatusEnum Status { get; set; }
        public float Progress { get; set; }
    }
}
