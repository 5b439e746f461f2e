/*
 * Declares a barcode reader whose lifecycle calls each return Task<bool>. Scanned data comes back
 * through the DataReady event, not through Scan's result.
 */
using System;
using Plugin.Media.Abstractions;
using System.Threading.Tasks;

namespace Syvatec.Forms.Services
{
    public interface IBarcodeReaderService
    {
        Task<bool> Init();
        /// <summary>
        /// continuous_scan selects continuous scanning when the reader is started.
        /// </summary>
        Task<bool> Start(bool continuous_scan);
        Task<bool> Stop();
        Task<bool> Scan();
        Task<bool> Sleep();
        Task<bool> Resume();

        event EventHandler<DataReaderEventArgs> DataReady;

        bool IsAvailable { get; }
        string Name { get; }
    }
}
