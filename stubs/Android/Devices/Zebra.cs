// Stands in for Zebra's EMDK for Xamarin (Symbol.XamarinEMDK, Symbol.XamarinEMDK.Barcode): the device's scanner,
// which delivers a code (ZebraStandIn.Read) to the scanner that is enabled with a read pending.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Symbol.XamarinEMDK.Barcode;

namespace Symbol.XamarinEMDK
{
    public sealed class EMDKResults
    {
        internal EMDKResults(STATUS_CODE code) { StatusCode = code; }
        public STATUS_CODE StatusCode { get; }
        public enum STATUS_CODE { Success, Failure, FeatureNotSupported }
    }

    public sealed class EMDKManager : Java.Lang.Object
    {
        BarcodeManager barcode;
        EMDKManager() { }

        public interface IEMDKListener
        {
            void OnOpened(EMDKManager emdkManager);
            void OnClosed();
        }

        public enum FEATURE_TYPE { Barcode, Profile, Version }

        /// <summary>Accepts the request and hands the manager to the listener's OnOpened on another thread.</summary>
        public static EMDKResults GetEMDKManager(Context context, IEMDKListener listener)
        {
            if (!ZebraStandIn.HasEmdk) return new EMDKResults(EMDKResults.STATUS_CODE.Failure);
            var manager = new EMDKManager();
            Task.Run(() => listener.OnOpened(manager));
            return new EMDKResults(EMDKResults.STATUS_CODE.Success);
        }

        /// <summary>
        /// Only Barcode is served in this stub and Profile and Version throw, whereas the EMDK
        /// returns a ProfileManager or VersionManager for them.
        /// </summary>
        public object GetInstance(FEATURE_TYPE type) =>
            type == FEATURE_TYPE.Barcode ? barcode ??= new BarcodeManager() : throw new ArgumentException("Feature not supported: " + type);

        public void Release(FEATURE_TYPE type)
        {
            if (type == FEATURE_TYPE.Barcode) { barcode?.ReleaseAll(); barcode = null; }
        }

        public void Release() => Release(FEATURE_TYPE.Barcode);
    }
}

namespace Symbol.XamarinEMDK.Barcode
{
    public class ScannerException : Exception
    {
        public ScannerException(string message) : base(message) { }
    }

    public enum ScannerResults { Success, Failure }

    public sealed class ScannerInfo
    {
        internal ScannerInfo(string name, bool isDefault) { FriendlyName = name; IsDefaultScanner = isDefault; }
        public string FriendlyName { get; }
        public bool IsDefaultScanner { get; }
    }

    public sealed class BarcodeManager : Java.Lang.Object
    {
        internal static readonly ScannerInfo Imager = new ScannerInfo("2D Barcode Imager", true);
        readonly List<Scanner> devices = new List<Scanner>();

        public IList<ScannerInfo> SupportedDevicesInfo => new List<ScannerInfo> { Imager };
        /// <summary>
        /// Connection is never raised in this stub, while the EMDK raises it when a scanner
        /// connects or disconnects.
        /// </summary>
        public event EventHandler<ScannerConnectionEventArgs> Connection;

        public Scanner GetDevice(ScannerInfo info)
        {
            var scanner = new Scanner(info);
            lock (devices) devices.Add(scanner);
            return scanner;
        }

        internal void ReleaseAll()
        {
            lock (devices) { foreach (var d in devices) d.Release(); devices.Clear(); }
        }

        public enum ConnectionState { Connected, Disconnected }

        public sealed class ScannerConnectionEventArgs : EventArgs
        {
            internal ScannerConnectionEventArgs(ScannerInfo info, ConnectionState state) { P0 = info; P1 = state; }
            public ScannerInfo P0 { get; }
            public ConnectionState P1 { get; }
        }
    }

    public sealed class ScanDataCollection
    {
        readonly List<ScanData> data;
        internal ScanDataCollection(ScannerResults result, params string[] codes) { Result = result; data = codes.Select(c => new ScanData(c)).ToList(); }
        public ScannerResults Result { get; }
        public IList<ScanData> GetScanData() => data;

        public sealed class ScanData
        {
            internal ScanData(string data) { Data = data; }
            public string Data { get; }
        }
    }

    public sealed class ScannerConfig
    {
        public DecoderParameters DecoderParams { get; } = new DecoderParameters();

        public sealed class DecoderParameters
        {
            public Decoder Ean8 { get; } = new Decoder();
            public Decoder Ean13 { get; } = new Decoder();
            public Decoder Code39 { get; } = new Decoder();
            public Decoder Code128 { get; } = new Decoder();
        }

        public sealed class Decoder
        {
            public bool Enabled { get; set; }
        }
    }

    public sealed class Scanner : Java.Lang.Object
    {
        internal static readonly List<Scanner> Live = new List<Scanner>();
        ScannerConfig config = new ScannerConfig();
        bool released;

        internal Scanner(ScannerInfo info) { ScannerInfo = info; }
        public ScannerInfo ScannerInfo { get; }
        public TriggerTypes TriggerType { get; set; } = TriggerTypes.Hard;
        public bool IsEnabled { get; private set; }
        public bool IsReadPending { get; private set; }
        public event EventHandler<DataEventArgs> Data;

        public enum TriggerTypes { Hard, SoftOnce, SoftAlways }

        public sealed class DataEventArgs : EventArgs
        {
            internal DataEventArgs(ScanDataCollection data) { P0 = data; }
            public ScanDataCollection P0 { get; }
        }

        public void Enable()
        {
            lock (Live)
            {
                if (released) throw new ScannerException("Scanner released");
                if (Live.Any(s => s != this && s.IsEnabled && s.ScannerInfo == ScannerInfo)) throw new ScannerException("Scanner in use");
                IsEnabled = true;
                if (!Live.Contains(this)) Live.Add(this);
            }
        }

        public void Disable() { lock (Live) { IsEnabled = IsReadPending = false; Live.Remove(this); } }
        public void Release() { Disable(); released = true; }

        public void Read()
        {
            lock (Live)
            {
                if (!IsEnabled) throw new ScannerException("Scanner is not enabled");
                if (IsReadPending) throw new ScannerException("A read is already pending");
                IsReadPending = true;
            }
        }

        public void CancelRead() { lock (Live) IsReadPending = false; }

        public ScannerConfig GetConfig() => IsEnabled ? config : throw new ScannerException("Scanner is not enabled");
        /// <summary>
        /// The config's decoder flags are kept but never checked, so ZebraStandIn.Read delivers any
        /// code, while a Zebra scanner does not decode symbologies whose decoder is disabled.
        /// </summary>
        public void SetConfig(ScannerConfig cfg) { if (!IsEnabled) throw new ScannerException("Scanner is not enabled"); config = cfg; }

        internal void Deliver(string code) => Data?.Invoke(this, new DataEventArgs(new ScanDataCollection(ScannerResults.Success, code)));
    }
}

namespace Symbol.XamarinEMDK
{
    /// <summary>The device side of the Zebra scanner, for a host.</summary>
    public static class ZebraStandIn
    {
        /// <summary>Whether the device has the EMDK service (a Zebra device does).</summary>
        public static bool HasEmdk { get; set; } = true;

        /// <summary>
        /// The scanner reads <paramref name="code"/>: the enabled scanner with a read pending completes the read and
        /// raises Data on the calling thread. False when no scanner is enabled with a read pending.
        /// </summary>
        public static bool Read(string code)
        {
            Scanner scanner;
            lock (Scanner.Live)
            {
                scanner = Scanner.Live.FirstOrDefault(s => s.IsEnabled && s.IsReadPending);
                if (scanner == null) return false;
                scanner.CancelRead();
            }
            scanner.Deliver(code);
            return true;
        }
    }
}
