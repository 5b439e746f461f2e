namespace Syvatec.Forms.Models
{
    /// <summary>
    /// Time unit of a KPI, parsed case-sensitively from the JSON "timeuom".
    /// </summary>
    public enum KPITimeUOMEnum
    {
        None,
        Hour,
        Day,
        Week,
        Month,
        Year
    }
}
