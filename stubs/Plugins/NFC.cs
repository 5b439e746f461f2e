// Stands in for Plugin.NFC: CrossNFC.Current (INFC) reading and writing NDEF tags, ITagInfo,
// NFCNdefRecord and NFCNdefTypeFormat. Tags come from the device stand-in through NfcStandIn.BringTag.
using System;
using System.Linq;

namespace Plugin.NFC
{
    public enum NFCNdefTypeFormat
    {
        Empty,
        Mime
    }

    public class NFCNdefRecord
    {
        public NFCNdefTypeFormat TypeFormat { get; set; }
        public string MimeType { get; set; }
        public byte[] Payload { get; set; }
    }

    public interface ITagInfo
    {
        string SerialNumber { get; }
        /// <summary>The tag holds NDEF data this phone can read.</summary>
        bool IsSupported { get; }
        bool IsWritable { get; }
        bool IsEmpty { get; }
        NFCNdefRecord[] Records { get; set; }
    }

    /// <summary>A tag the device stand-in brings near the phone.</summary>
    public class TagInfo : ITagInfo
    {
        public TagInfo(string serialNumber, params NFCNdefRecord[] records)
        {
            SerialNumber = serialNumber;
            Records = records ?? Array.Empty<NFCNdefRecord>();
        }

        public string SerialNumber { get; }
        public bool IsSupported { get; set; } = true;
        public bool IsWritable { get; set; } = true;
        public bool IsEmpty => Records == null || Records.Length == 0 || Records.All(r => r.Payload == null || r.Payload.Length == 0);
        public NFCNdefRecord[] Records { get; set; }
    }

    public delegate void NfcStatusChangedEventHandler(bool isEnabled);
    public delegate void NdefMessageReceivedEventHandler(ITagInfo tagInfo);
    public delegate void NdefMessagePublishedEventHandler(ITagInfo tagInfo);
    public delegate void TagDiscoveredEventHandler(ITagInfo tagInfo, bool format);
    public delegate void TagListeningStatusChangedEventHandler(bool isListening);

    public interface INFC
    {
        bool IsAvailable { get; }
        bool IsEnabled { get; }
        bool IsWritingTagSupported { get; }

        event NfcStatusChangedEventHandler OnNfcStatusChanged;
        event NdefMessageReceivedEventHandler OnMessageReceived;
        event NdefMessagePublishedEventHandler OnMessagePublished;
        event TagDiscoveredEventHandler OnTagDiscovered;
        event TagListeningStatusChangedEventHandler OnTagListeningStatusChanged;
        event EventHandler OniOSReadingSessionCancelled;

        void StartListening();
        void StopListening();
        void StartPublishing(bool clearMessage = false);
        void StopPublishing();
        void PublishMessage(ITagInfo tagInfo, bool makeReadOnly = false);
    }

    public static class CrossNFC
    {
        static readonly NFCImplementation current = new NFCImplementation();

        /// <summary>The phone has an NFC reader.</summary>
        public static bool IsSupported => NfcStandIn.HasReader;
        public static INFC Current => current;

        internal static NFCImplementation Implementation => current;
    }

    /// <summary>The phone's NFC reader, driven by the device stand-in.</summary>
    public static class NfcStandIn
    {
        static bool enabled = true;

        /// <summary>Whether the phone has an NFC reader (default true).</summary>
        public static bool HasReader { get; set; } = true;

        /// <summary>NFC switched on in the phone's settings; a change raises OnNfcStatusChanged.</summary>
        public static bool Enabled
        {
            get => enabled;
            set
            {
                if (enabled == value) return;
                enabled = value;
                CrossNFC.Implementation.RaiseStatusChanged(value);
            }
        }

        public static bool IsListening => CrossNFC.Implementation.Listening;
        public static bool IsPublishing => CrossNFC.Implementation.Publishing;

        /// <summary>
        /// A tag comes near the phone. While publishing, the app is told a tag to write was discovered
        /// (PublishMessage then writes its records into this tag object); while only listening, the
        /// tag's message is received. Returns whether the app was listening for it.
        /// </summary>
        public static bool BringTag(ITagInfo tag) => CrossNFC.Implementation.Bring(tag);
    }

    internal class NFCImplementation : INFC
    {
        bool clearOnPublish;

        public bool Listening { get; private set; }
        public bool Publishing { get; private set; }

        public bool IsAvailable => NfcStandIn.HasReader;
        public bool IsEnabled => NfcStandIn.HasReader && NfcStandIn.Enabled;
        public bool IsWritingTagSupported => NfcStandIn.HasReader;

        public event NfcStatusChangedEventHandler OnNfcStatusChanged;
        public event NdefMessageReceivedEventHandler OnMessageReceived;
        public event NdefMessagePublishedEventHandler OnMessagePublished;
        public event TagDiscoveredEventHandler OnTagDiscovered;
        public event TagListeningStatusChangedEventHandler OnTagListeningStatusChanged;
        public event EventHandler OniOSReadingSessionCancelled; // Android never cancels a session

        internal void RaiseStatusChanged(bool isEnabled)
        {
            if (!isEnabled)
            {
                Publishing = false;
                SetListening(false);
            }
            OnNfcStatusChanged?.Invoke(isEnabled);
        }

        public void StartListening()
        {
            EnsureEnabled();
            SetListening(true);
        }

        public void StopListening()
        {
            Publishing = false;
            SetListening(false);
        }

        public void StartPublishing(bool clearMessage = false)
        {
            EnsureEnabled();
            Publishing = true;
            clearOnPublish = clearMessage;
        }

        public void StopPublishing() => Publishing = false;

        /// <summary>Writes the tag's Records (set by the caller) onto the tag.</summary>
        public void PublishMessage(ITagInfo tagInfo, bool makeReadOnly = false)
        {
            if (!Publishing)
                throw new InvalidOperationException("NFC is not in publishing mode.");
            if (tagInfo == null)
                throw new ArgumentNullException(nameof(tagInfo));
            if (!tagInfo.IsWritable)
                throw new InvalidOperationException("The tag is read-only.");
            if (tagInfo is TagInfo tag)
            {
                tag.Records = (clearOnPublish ? null : tag.Records) ?? Array.Empty<NFCNdefRecord>();
                if (makeReadOnly) tag.IsWritable = false;
            }
            OnMessagePublished?.Invoke(tagInfo);
        }

        internal bool Bring(ITagInfo tag)
        {
            if (tag == null || !IsEnabled)
                return false;
            if (Publishing)
            {
                OnTagDiscovered?.Invoke(tag, clearOnPublish);
                return true;
            }
            if (Listening)
            {
                OnMessageReceived?.Invoke(tag);
                return true;
            }
            return false;
        }

        void SetListening(bool listening)
        {
            if (Listening == listening) return;
            Listening = listening;
            OnTagListeningStatusChanged?.Invoke(listening);
        }

        void EnsureEnabled()
        {
            if (!IsEnabled)
                throw new InvalidOperationException("NFC is not available or not enabled.");
        }
    }
}
