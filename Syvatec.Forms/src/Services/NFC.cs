/*
 * Wraps the CrossNFC singleton from Plugin.NFC in a static facade that re-raises its events as its
 * own static events, turning each received tag into an NFC_TagInfo. Reading IsAvailable does the
 * wiring: it records whether the platform is iOS, then either attaches the handlers once and
 * starts listening off iOS, or detaches them when NFC is unusable. Init separately hooks NFC
 * on/off changes and broadcasts them through MessagingCenter. Writing runs StartPublish, then
 * OnTagDiscovered hands out a tag, Publish writes one MIME record to it, and the published handler
 * stops publishing. All state is static flags for subscription, platform and listening.
 */
namespace Syvatec.Forms.Services
{
   using Plugin.NFC;
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using global::Syvatec.Forms;
   using Xamarin.Forms;

   /// <summary>
   /// Event arguments carrying one string that is fixed at construction.
   /// </summary>
   public class DataReaderEventArgs : EventArgs
   {
      public DataReaderEventArgs(string data)
      {
         Data = data;
      }
      public string Data { get; private set; }
   }

   /// <summary>
   /// Snapshot of a read tag handed to OnMessageReceived subscribers; Payload stays null for
   /// unsupported tags, is empty for supported empty tags and otherwise holds every record payload
   /// joined in order.
   /// </summary>
   public class NFC_TagInfo
   {
      public string SerialNumber { get; set; }
      public byte[] Payload { get; set; }
      public bool IsSupported { get; set; }
      public bool IsWritable { get; set; }
      public bool IsEmpty { get; set; }

      public NFC_TagInfo()
      {
      }
   }

   public static class NFC
   {
      public const string MIME_TYPE = @"application/com.thequatato.Syvatec";

      /// <summary>
      /// Lets SubscribeEvents attach the handlers only once; UnsubscribeEvents clears it so a later
      /// IsAvailable read can attach them again.
      /// </summary>
      private static bool _eventsAlreadySubscribed = false;
      /// <summary>
      /// Set only by the IsAvailable getter and never reset, so the iOS-specific paths below depend
      /// on IsAvailable having been read first.
      /// </summary>
      private static bool _isDeviceiOS = false;
      /// <summary>
      /// Follows the plugin's listening status through Current_OnTagListeningStatusChanged;
      /// BeginListening and StopListening decide on it.
      /// </summary>
      private static bool _deviceIsListening;
      private static bool _nfcIsEnabled;

      public static void Init()
      {
         // Only the status-change handler is attached here; the read and write handlers are
         // attached by reading IsAvailable.
         if (CrossNFC.IsSupported && CrossNFC.Current.IsAvailable)
         {
            CrossNFC.Current.OnNfcStatusChanged += Current_OnNfcStatusChanged;
         }
      }
      public static bool DeviceIsListening
      {
         get { return _deviceIsListening; }
         set { _deviceIsListening = value; }
      }

      public static bool NfcIsEnabled
      {
         get { return _nfcIsEnabled; }
         set { _nfcIsEnabled = value; }
      }

      public static event EventHandler OnMessagePublished;
      public static event EventHandler<ITagInfo> OnTagDiscovered;
      public static event EventHandler<NFC_TagInfo> OnMessageReceived;
      public static event EventHandler OnReadingSessionCancelled;

      /// <summary>
      /// Reading this property has side effects: true attaches the handlers and may start
      /// listening, false detaches them, so each read re-syncs the subscriptions with the current
      /// NFC state.
      /// </summary>
      public static bool IsAvailable
      {
         get
         {
            if (Device.RuntimePlatform == "iOS") { _isDeviceiOS = true; }

            if (CrossNFC.IsSupported && CrossNFC.Current.IsAvailable && CrossNFC.Current.IsEnabled)
            {
               SubscribeEvents();
               return true;
            }
            else
            {
               UnsubscribeEvents();
               return false;
            }
         }
      }
      private static void StartListeningIfNotiOS()
      {
         // If user is coming back from another page, we want to restart the scanning session/message
         // Unless the device is iOS
         if (_isDeviceiOS)
            return;

         BeginListening();
      }

      private static void Current_OnTagListeningStatusChanged(bool isListening)
      {
         DeviceIsListening = isListening;
         // If the stopped listening is because a cancellation
         // fire the event to notify that the user cancelled the session
         if (_isDeviceiOS && !DeviceIsListening)
            OnReadingSessionCancelled?.Invoke(CrossNFC.Current, EventArgs.Empty);
      }

      private static void Current_OnNfcStatusChanged(bool isEnabled)
      {
         NfcIsEnabled = isEnabled;

         // Subscribers must listen for the "NFCEnabled" message with sender type object and a bool
         // argument; it is sent inside Syvatec.InvokeOnMainThread.
         Syvatec.InvokeOnMainThread(() =>
         {
            MessagingCenter.Send<object, bool>(SyvatecService.MessageHub, @"NFCEnabled", isEnabled);
         });
      }

      private static void SubscribeEvents()
      {
         if (_eventsAlreadySubscribed)
            return;

         _eventsAlreadySubscribed = true;

         CrossNFC.Current.OnMessageReceived += Current_OnMessageReceived;
         CrossNFC.Current.OnMessagePublished += Current_OnMessagePublished;
         CrossNFC.Current.OnTagDiscovered += Current_OnTagDiscovered;
         CrossNFC.Current.OnTagListeningStatusChanged += Current_OnTagListeningStatusChanged;

         // The cancel event is attached only on iOS, matching the detach condition in
         // UnsubscribeEvents.
         if (_isDeviceiOS)
            CrossNFC.Current.OniOSReadingSessionCancelled += Current_OniOSReadingSessionCancelled;

         StartListeningIfNotiOS();
      }

      private static void Current_OniOSReadingSessionCancelled(object sender, EventArgs e)
      {
         // If the stopped listening is because a cancellation
         // fire the event to notify that the user cancelled the session
         if (DeviceIsListening)
         {
            // Acting only while DeviceIsListening is true means a cancel that arrives after
            // listening has already stopped raises nothing.
            StopListening();
            OnReadingSessionCancelled?.Invoke(CrossNFC.Current, EventArgs.Empty);
         }
      }

      private static void UnsubscribeEvents()
      {
         CrossNFC.Current.OnMessageReceived -= Current_OnMessageReceived;
         CrossNFC.Current.OnMessagePublished -= Current_OnMessagePublished;
         CrossNFC.Current.OnTagDiscovered -= Current_OnTagDiscovered;
         CrossNFC.Current.OnTagListeningStatusChanged -= Current_OnTagListeningStatusChanged;

         if (_isDeviceiOS)
            CrossNFC.Current.OniOSReadingSessionCancelled -= Current_OniOSReadingSessionCancelled;

         _eventsAlreadySubscribed = false;
      }

      /// <summary>
      /// A null tag only shows an alert and raises no event.
      /// </summary>
      private static async void Current_OnMessageReceived(ITagInfo tagInfo)
      {
         if (tagInfo == null)
         {
            await Syvatec.DisplayAlert(@"No tag found");
            return;
         }
         NFC_TagInfo nfcData = new NFC_TagInfo()
         {
            SerialNumber = tagInfo.SerialNumber,
            IsSupported = tagInfo.IsSupported,
            IsWritable = tagInfo.IsWritable,
            IsEmpty = tagInfo.IsEmpty,
            Payload = null
         };
         if (tagInfo.IsSupported)
         {
            if(tagInfo.IsEmpty)
               nfcData.Payload = new byte[]{};
            else
            {
               // Record payloads are concatenated in record order, so two records of 3 and 2 bytes
               // give one 5-byte Payload with no separator between them.
               List<byte> data_list = new List<byte>();
               foreach(var r in tagInfo.Records)
               {
                  data_list.AddRange(r.Payload);
               }  
               nfcData.Payload = data_list.ToArray();
            }            
         }

         OnMessageReceived?.Invoke(CrossNFC.Current, nfcData);
         // On iOS the session is closed after each delivered read, so another read needs a fresh
         // listening start.
         if (_isDeviceiOS && DeviceIsListening)
         {
            StopListening();
         }
      }

      /// <summary>
      /// Subscribers get the discovered tag only when the device supports writing tags; otherwise
      /// they receive null as the not-writable signal.
      /// </summary>
      private static void Current_OnTagDiscovered(ITagInfo tagInfo, bool format)
      {
         // Re-format can happen only when the tag is NDEF and can be written
         if (!CrossNFC.Current.IsWritingTagSupported)
         {
            // Notify that the tag is not suitable for writing
            OnTagDiscovered?.Invoke(CrossNFC.Current, null);

            return;
         }

         OnTagDiscovered?.Invoke(CrossNFC.Current, tagInfo);
      }

      /// <summary>
      /// Publishing is stopped after the first write, then OnMessagePublished fires; a failure in
      /// either step is shown in an alert instead of propagating.
      /// </summary>
      private static async void Current_OnMessagePublished(ITagInfo tagInfo)
      {
         try
         {
            CrossNFC.Current.StopPublishing();

            OnMessagePublished?.Invoke(CrossNFC.Current, EventArgs.Empty);
         }
         catch (Exception ex)
         {
            await Syvatec.DisplayAlert(ex.Message);
         }
      }

      /// <summary>
      /// Listening is restarted first off iOS; failures from StartPublishing are only written to
      /// the console, so callers get no error.
      /// </summary>
      public static void StartPublish()
      {
         StartListeningIfNotiOS();
         try { CrossNFC.Current.StartPublishing(false);}
         catch(Exception ex) { Console.WriteLine("NFC.StartPublish: Throw Exceptions " + ex.Message); }
      }

      public static void StopPublish()
      {
         try { CrossNFC.Current.StopPublishing();}
         catch(Exception ex) { Console.WriteLine("NFC.StopPublish: Throw Exceptions " + ex.Message); }
      }
      
      /// <summary>
      /// Replaces every record on the given tag with one MIME record holding payload, then writes
      /// it; unlike the other calls here, failures are logged and rethrown to the caller. tagInfo
      /// must be a non-null tag, such as one from OnTagDiscovered.
      /// </summary>
      public static void Publish(ITagInfo tagInfo, byte[] payload)
      {
         try
         {
#pragma warning disable CS0618
            // CS0618 is the obsolete-member warning, suppressed only around building this record.
            var ndefRecord = new NFCNdefRecord
            {
               TypeFormat = NFCNdefTypeFormat.Mime,
               MimeType = MIME_TYPE,
               Payload = payload
            };
#pragma warning restore CS0618

            tagInfo.Records = new[] { ndefRecord };

            CrossNFC.Current.PublishMessage(tagInfo,false);
         }
         catch (Exception ex)
         {
            Console.WriteLine("NFC.Publish: Throw Exceptions " + ex.Message);
            throw ex;
         }
      }
     
      /// <summary>
      /// Restarts a session: stop if listening, then start if not. The second check reads
      /// DeviceIsListening again, which changes only when the plugin raises its listening-status
      /// event. Each step has its own try, so a failed stop still attempts the start.
      /// </summary>
      public static void BeginListening()
      {
         try { if (DeviceIsListening) CrossNFC.Current.StopListening(); }
         catch(Exception ex) { Console.WriteLine("NFC.BeginListening: Throw Exceptions " + ex.Message); }
         try { if (!DeviceIsListening) CrossNFC.Current.StartListening(); }
         catch(Exception ex) { Console.WriteLine("NFC.BeginListening: Throw Exceptions " + ex.Message); }
      }
      
      public static void StopListening()
      {
         try { if (DeviceIsListening) CrossNFC.Current.StopListening(); }
         catch(Exception ex) { Console.WriteLine("NFC.StopListening: Throw Exceptions " + ex.Message); }
      }
   }
}
