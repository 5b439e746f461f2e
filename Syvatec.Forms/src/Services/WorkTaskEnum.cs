/*
 * Kinds of background work task. Default is zero, so an unset value reads as Default.
 */
namespace Syvatec.Forms.Services
{
    public enum WorkTaskEnum
    {
        Default = 0,
        Download = 1,
        Upload = 2,
    }
}
