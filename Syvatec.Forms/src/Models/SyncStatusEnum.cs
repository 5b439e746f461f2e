namespace Syvatec.Forms.Models
{
    /// <summary>
    /// State of a synced table. Stored as int (SyncObj.StatusRaw), so the order must not change;
    /// None and Updated (below 2) are the idle states.
    /// </summary>
    public enum SyncStatusEnum
    {
        None = 0,
        Updated = 1,
        NeverUpdate = 2,
        Waiting = 3,
        Updating = 4,
        WithError = 5,
        UpdateWarning = 6
    }
}
