namespace Syvatec.Forms.Models
{
    /// <summary>
    /// Marks a payload that is queued as an OfflineREST request and uploaded with the sync.
    /// </summary>
    public interface IOfflineREST
    {
    }
}
