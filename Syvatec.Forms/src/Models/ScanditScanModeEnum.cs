namespace Syvatec.Forms.Models
{
    /// <summary>
    /// Scan mode of the Scandit reader, parsed from the setup's "mode".
    /// </summary>
    public enum ScanditScanModeEnum
    {
        automatic,
        Manual
    }
}
