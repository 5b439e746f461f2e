/*
 * Holds the fixed package size of 10000 that PackageSize returns.
 */
namespace Syvatec.Forms.Models
{
    using Newtonsoft.Json;
    using Realms;

    public partial class SyncPackage
    {
        private readonly int packageSize = 10000;
    }
}
