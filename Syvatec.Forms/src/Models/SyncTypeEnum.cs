namespace Syvatec.Forms.Models
{
    /// <summary>
    /// Direction of a synced table. OneWay downloads from the server; OneWayFromServer and Sync
    /// are other names for it, so tables declared with them are downloaded too.
    /// </summary>
    public enum SyncTypeEnum
    {
        OneWay = 0,
        OneWayToServer = 1,
        TwoWay = 2,
        OneWayFromServer = OneWay,
        Sync = OneWay
    }
}
