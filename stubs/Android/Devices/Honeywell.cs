// Stands in for the Honeywell AIDC cross-platform barcode SDK (Honeywell.AIDC.CrossPlatform): the device's internal
// scanner, which delivers a code (HoneywellStandIn.Read) to the readers that have it opened and enabled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Honeywell.AIDC.CrossPlatform
{
    public sealed class BarcodeReaderInfo
    {
        internal BarcodeReaderInfo(string name) { ScannerName = name; }
        public string ScannerName { get; }
    }

    public sealed class BarcodeDataArgs : EventArgs
    {
        internal BarcodeDataArgs(string data) { Data = data; }
        public string Data { get; }
    }

    public sealed class BarcodeReaderSettingKeys
    {
        public string UpcAEnable => "DEC_UPCA_ENABLE";
        public string UpcACheckDigitTransmitEnabled => "DEC_UPCA_CHECK_DIGIT_TRANSMIT";
        public string Code128Enabled => "DEC_CODE128_ENABLED";
        public string Code39Enabled => "DEC_CODE39_ENABLED";
        public string Ean8Enabled => "DEC_EAN8_ENABLED";
        public string Ean8CheckDigitTransmitEnabled => "DEC_EAN8_CHECK_DIGIT_TRANSMIT";
        public string Ean13Enabled => "DEC_EAN13_ENABLED";
        public string Ean13CheckDigitTransmitEnabled => "DEC_EAN13_CHECK_DIGIT_TRANSMIT";
        public string Interleaved25Enabled => "DEC_I25_ENABLED";
        public string Interleaved25MaximumLength => "DEC_I25_MAX_LENGTH";
        public string Postal2DMode => "DEC_POSTAL_2D_MODE";
        public string NotificationVibrateEnabled => "NTF_VIBRATE_ENABLED";
        public string NotificationGoodReadEnabled => "NTF_GOOD_READ_ENABLED";
        public string NotificationBadReadEnabled => "NTF_BAD_READ_ENABLED";
        public string TriggerScanMode => "TRIG_SCAN_MODE";
        public string TriggerScanSameSymbolTimeout => "TRIG_SCAN_SAME_SYMBOL_TIMEOUT";
        public string TriggerScanSameSymbolTimeoutEnabled => "TRIG_SCAN_SAME_SYMBOL_TIMEOUT_ENABLED";
    }

    public sealed class BarcodeReaderSettingValues
    {
        public string Postal2DMode_Usps => "usps";
        public string TriggerScanMode_Continuous => "continuous";
        public string TriggerScanMode_OneShot => "oneShot";
    }

    public class BarcodeReader
    {
        internal const string InternalScannerName = "dcs_scanner";
        internal static readonly List<BarcodeReader> Live = new List<BarcodeReader>();
        internal readonly Dictionary<string, object> Settings = new Dictionary<string, object>();
        internal bool Enabled, Triggered;

        public BarcodeReader(string scannerName) { ScannerName = scannerName; }
        public string ScannerName { get; }
        public bool IsReaderOpened { get; private set; }
        public BarcodeReaderSettingKeys SettingKeys { get; } = new BarcodeReaderSettingKeys();
        public BarcodeReaderSettingValues SettingValues { get; } = new BarcodeReaderSettingValues();
        public event EventHandler<BarcodeDataArgs> BarcodeDataReady;

        public static Task<IList<BarcodeReaderInfo>> GetConnectedBarcodeReaders() =>
            Task.FromResult<IList<BarcodeReaderInfo>>(HoneywellStandIn.HasScanner ? new List<BarcodeReaderInfo> { new BarcodeReaderInfo(InternalScannerName) } : new List<BarcodeReaderInfo>());

        public Task<Result> OpenAsync()
        {
            lock (Live)
            {
                if (IsReaderOpened) return Done(Result.Codes.READER_ALREADY_OPENED);
                if (ScannerName != InternalScannerName || !HoneywellStandIn.HasScanner) return Done(Result.Codes.NO_SUCH_READER);
                if (Live.Any(r => r.ScannerName == ScannerName)) return Done(Result.Codes.READER_ALREADY_OPENED);
                Live.Add(this);
                IsReaderOpened = true;
                return Done(Result.Codes.SUCCESS);
            }
        }

        public Task<Result> CloseAsync()
        {
            lock (Live)
            {
                if (!IsReaderOpened) return Done(Result.Codes.READER_NOT_OPENED);
                Live.Remove(this);
                IsReaderOpened = Enabled = Triggered = false;
                return Done(Result.Codes.SUCCESS);
            }
        }

        public Task<Result> EnableAsync(bool enable) => Opened(() => { Enabled = enable; if (!enable) Triggered = false; });
        public Task<Result> SoftwareTriggerAsync(bool on) => Opened(() => Triggered = on && Enabled);
        /// <summary>
        /// Settings are stored, but only TriggerScanMode is ever read, so HoneywellStandIn.Read
        /// delivers a code even when its symbology is turned off, which a real scanner would not
        /// decode.
        /// </summary>
        public Task<Result> SetAsync(Dictionary<string, object> settings) => Opened(() => { foreach (var kv in settings) Settings[kv.Key] = kv.Value; });

        Task<Result> Opened(Action action)
        {
            lock (Live)
            {
                if (!IsReaderOpened) return Done(Result.Codes.READER_NOT_OPENED);
                action();
                return Done(Result.Codes.SUCCESS);
            }
        }

        static Task<Result> Done(Result.Codes code) => Task.FromResult(new Result(code));

        internal void Deliver(string code) => BarcodeDataReady?.Invoke(this, new BarcodeDataArgs(code));

        public sealed class Result
        {
            internal Result(Codes code) { Code = code; }
            public Codes Code { get; }
            public enum Codes { SUCCESS, READER_ALREADY_OPENED, READER_NOT_OPENED, NO_SUCH_READER }
        }
    }

    /// <summary>The device side of the Honeywell scanner, for a host.</summary>
    public static class HoneywellStandIn
    {
        /// <summary>Whether the device has the internal scanner (a Honeywell device does).</summary>
        public static bool HasScanner { get; set; } = true;

        /// <summary>
        /// The user aims the scanner at <paramref name="code"/> and presses the trigger: the reader that has the
        /// scanner opened and enabled raises BarcodeDataReady on the calling thread. False when no reader is enabled.
        /// </summary>
        public static bool Read(string code)
        {
            BarcodeReader reader;
            lock (BarcodeReader.Live)
                reader = BarcodeReader.Live.FirstOrDefault(r => r.IsReaderOpened && r.Enabled);
            if (reader == null) return false;
            bool continuous = reader.Settings.TryGetValue(reader.SettingKeys.TriggerScanMode, out var mode) && Equals(mode, reader.SettingValues.TriggerScanMode_Continuous);
            if (!continuous) reader.Triggered = false;
            reader.Deliver(code);
            return true;
        }
    }
}
