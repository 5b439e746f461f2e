/*
 * Collects the connection settings (secure switch, host, environment, user name, password, device
 * name, store and add-in values), checks them with a trial login and saves them. Values come from
 * typing or from a scanned code that decrypts to JSON, and the credentials can be written to an
 * NFC tag. The constructor binds the view model, subscribes to the "Barcode" and "NFCEnabled"
 * messages and may run a first test. TestConnection logs in and loads the store list. TextChanged
 * compares the fields with the context recorded at the last successful test to turn the store
 * picker on or off. Save_Clicked validates, resets local tables if host plus environment changed,
 * saves, logs in, unsubscribes and leaves.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syvatec.Forms.ViewModels;
using Xamarin.Essentials;
using Syvatec.Forms.Models;
using FFImageLoading;
using Plugin.NFC;
using Syvatec.Forms.Services;
using Syvatec.Forms.Helpers;
using System.Threading;
using System.Collections.Generic;
using Realms;
using Syncfusion.XForms.Buttons;
using Syncfusion.Licensing;
using Syvatec.Forms.Resources;

namespace Syvatec.Forms.Views {
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class SettingsPage: Syncfusion.XForms.Backdrop.SfBackdropPage, global::Syvatec.Forms.ViewModels.IPageHasViewModel, global::Syvatec.Forms.Services.IModalPage {

        public SettingsViewModel ViewModel { get; set; }
        /// <summary>
        /// Secure flag, host, environment, user name and password joined with no separator, as they
        /// stood at the last successful test (or as stored when the page opened), e.g.
        /// "True"+"h"+"e"+"u"+"p" gives "Truehheup". TextChanged compares the current fields
        /// against it.
        /// </summary>
        private string validateStoreContext = null;
        /// <summary>
        /// Host plus environment of the stored settings. It is set only when the page is not in
        /// init mode and a store is stored; otherwise it stays null, so no reset warning appears
        /// and Save_Clicked never truncates.
        /// </summary>
        private readonly string savedDataSetKey;
        /// <summary>
        /// Makes the reset warning in TextChanged appear once each time the fields move away from
        /// savedDataSetKey; it is cleared when they match again.
        /// </summary>
        private bool storage_changed = false;
        /// <summary>
        /// True when user info existed at construction. It decides whether the constructor tests
        /// the connection at once and whether Save_Clicked sends "EnableBarcode".
        /// </summary>
        private readonly bool Logged;
        /// <summary>
        /// True while Save_Clicked runs, so a TestConnection finishing meanwhile leaves the busy
        /// state on.
        /// </summary>
        private bool Saving = false;
        readonly global::Syvatec.Forms.Services.IBarcodeReaderService barcodeReader;
        /// <summary>
        /// True for first-time setup: the view model starts not logged in, stored values are not
        /// taken as the tested context, and a successful save does not navigate away.
        /// </summary>
        readonly bool _init;

        /// <summary>
        /// While a scan fills the fields, TextChanged ignores the resulting edits.
        /// </summary>
        private bool qrcode_reading = false;
        /// <summary>
        /// Lets only one scanned code be processed at a time.
        /// </summary>
        private bool reading = false;
        private bool testing = false;

        /// <summary>
        /// Subscription token for MessagingCenter. Save_Clicked unsubscribes with it and then sets
        /// it to null.
        /// </summary>
        object messageSubscriber = new object();
        public SettingsPage (bool init = false) {
            ToolbarItems.RemoveAt(0);

            _init = init;
            Logged = SyvatecService.UserInfo != null;
            // SettingsMode is on when nobody is logged in; Save_Clicked sets it on for its own
            // login and off again in a finally block.
            Syvatec.SettingsMode = !Logged;
            InitializeComponent ();
            barcodeReader=DependencyService.Get<IBarcodeReaderService> ();

            ViewModel = new SettingsViewModel (this) {
                IsLogged = !_init
            };
            // HasNFC is set before Init, which receives the grid that holds the fields.
            ViewModel.HasNFC=NFC.IsAvailable;
            ViewModel.Init(MainGrid);

            // With stored settings that include a store, the stored values count as already
            // tested. The context and dataset key are recorded so later edits can be detected, and
            // the stored store id and country are copied into the view model.
            if (!_init && !string.IsNullOrEmpty(ViewModel.Store.Value)){
                validateStoreContext=ViewModel.IsSecure.ToString()+ViewModel.SyvatecHost.Value+ViewModel.SyvatecEnvironment.Value+ViewModel.UserName.Value+ViewModel.Password.Value;
                savedDataSetKey=ViewModel.SyvatecHost.Value+ViewModel.SyvatecEnvironment.Value;
                ViewModel.Values["Store"]=ViewModel.Connection.StoreId;
                ViewModel.StoreCountry=ViewModel.Connection.StoreCountry;
            } else {
                // Without a stored store, the picker stays disabled until TestConnection loads a
                // store list.
                ecStore.IsEnabled=false;
            }
            // Filling the fields from the view model is no edit: TextChanged stays quiet meanwhile.
            ViewModel.IsVisible = false;
            BindingContext = ViewModel;
            ViewModel.IsVisible = true;
            // Scans and NFC on/off arrive as messages. Save_Clicked removes both subscriptions
            // with messageSubscriber.
            MessagingCenter.Subscribe<object, string>(messageSubscriber, "Barcode", BarcodeSubscription);
            MessagingCenter.Subscribe<object, bool>(messageSubscriber, "NFCEnabled", NFCEnabledSubscription);

            // An already logged-in user with a stored store gets the connection tested at once,
            // which also fills the store list.
            if (Logged && !string.IsNullOrEmpty(ViewModel.Store.Value)){
                TestConnection();
            }
        }

        /// <summary>
        /// On platforms other than iOS the message starts or stops tag publishing; on iOS it is
        /// ignored here.
        /// </summary>
        private void NFCEnabledSubscription(object sender, bool isEnabled){
            if (Device.RuntimePlatform != Device.iOS) {
                EnableWriteTag(isEnabled);
            }
        }

        /// <summary>
        /// Handles a scanned code: decrypt, parse as ScanQRCode, fill login, server settings and
        /// add-in values, then test the connection and move to the next step on success. An
        /// unreadable code or one that does not parse plays the wrong beep.
        /// </summary>
        private async void BarcodeSubscription(object sender, string code){
            // messageSubscriber becomes null once Save has unsubscribed, so late scans are dropped. The reading
            // flag drops scans that arrive while one is still being processed.
            if (messageSubscriber==null || reading) {
                return;
            }

            reading=true;
            ViewModel.IsBusy = true;
            // Yields briefly after IsBusy is set, before decryption starts.
            await Task.Delay(50);

            try {
                string txt=SyvatecHelpers.Decrypt(code);
                if (txt!=null){

                    // Each section of the payload (login, settings, addin) is applied only when
                    // present, so a code with only credentials leaves the server fields as they
                    // are.
                    ScanQRCode QRCode=Newtonsoft.Json.JsonConvert.DeserializeObject<ScanQRCode>(txt);
                    if (QRCode!=null){
                        Syvatec.Beep.Play();

                        // Raised before any field is assigned, so TextChanged does not treat the
                        // filled values as user edits.
                        qrcode_reading = true;
                        if (QRCode.login!=null){
                            // Both the view model value and the entry text are assigned, keeping
                            // the bound value and the displayed text equal.
                            ViewModel.UserName.Value = ecUserName.Text = QRCode.login.username;
                            ViewModel.Password.Value = ecPassword.Text = QRCode.login.password;
                        }

                        ViewModel.ResetValidation ();

                        if (QRCode.settings!=null){
                            bool isSecure=QRCode.settings.syvatechost.StartsWith("https://");
                            ViewModel.IsSecure=isSecure;
                            ecIsSecure.IsOn=isSecure;
                            ViewModel.SyvatecHost.Value=ecSyvatecHost.Text=ecIsSecure.IsOn==true ? QRCode.settings.syvatechost.Substring(8) : QRCode.settings.syvatechost.Substring(7);
                            ViewModel.SyvatecEnvironment.Value=ecEnvironment.Text=QRCode.settings.environment;
                            // An empty store in the code clears Values["Store"], so a previously
                            // chosen store is not carried over to another server.
                            if (!string.IsNullOrEmpty(QRCode.settings.store)){
                                ecStore.SelectedValue=ViewModel.Values["Store"]=QRCode.settings.store;
                            } else {
                                ViewModel.Values["Store"]=null;
                            }

                            if (!string.IsNullOrEmpty(QRCode.settings.devicename)){
                                ecDeviceName.Text=QRCode.settings.devicename;
                            }
                        }

                        // Add-in values are assigned with IsVisible false so the pickers'
                        // selection handlers and TextChanged stay quiet; the finally block
                        // restores it even if the test throws.
                        ViewModel.IsVisible = false;
                        try {

                            if (QRCode.addin != null) {
                                // Keys are matched first to choice pickers, where both the picker
                                // and Values get the value, then to entries, where only the text
                                // is set. Keys matching neither are ignored.
                                foreach (QRCode_pair x in QRCode.addin) {
                                    string nm = x.key;
                                    string val = x.value;

                                    if (ViewModel.ChoicePickers.ContainsKey(nm)) {
                                        ViewModel.ChoicePickers[nm].SelectedValue = val;
                                        ViewModel.Values[nm] = val;
                                    }else if (ViewModel.Entries.ContainsKey(nm)) {
                                        ViewModel.Entries[nm].Text = val;
                                    }
                                }
                            }

                            // Cleared before the test, so edits made after the scan are checked
                            // again by TextChanged.
                            qrcode_reading = false; 
                            if (await TestConnection()){
                                ViewModel.NextStep();
                            }
                        } finally {
                            ViewModel.IsVisible = true;
                        }

                    } else {
                        Syvatec.WrongBeep.Play();
                    }
                } else {
                    Syvatec.WrongBeep.Play();
                }

            } finally {
                // Runs on every path, including exceptions from decryption or parsing, so the page
                // never stays busy or locked against new scans.
                ViewModel.IsBusy = false;
                reading = false;
            }
        }

        ~SettingsPage () {
            // On the finalizer thread the bindings' weak handles may already be gone and the view model's
            // notifications throw (an exception here would end the app); IsVisible false first keeps the
            // pickers' selection handlers quiet for this dead page.
            try { if (ViewModel != null) ViewModel.IsVisible = false; ViewModel?.Dispose(); }
            catch (Exception ex) { System.Console.WriteLine ("SettingsPage.~SettingsPage: Throw Exceptions " + ex.Message); }
            ViewModel = null;
            validateStoreContext = null;
        
        }

        /// <summary>
        /// Writes the user name and password as compact JSON, e.g. {"u":"a","p":"b"}, encrypted to
        /// bytes, to the tag held in TagInfo. It acts only while the store picker is enabled,
        /// meaning after a successful test. On success IsBusy is cleared by NFC_OnMessagePublished.
        /// On failure an alert is shown and, except on iOS, publishing restarts. TagInfo is cleared
        /// either way, so the next write waits for a newly discovered tag.
        /// </summary>
        public async Task NFC_Clicked () {

            if (!NFC.IsAvailable) {
                ViewModel.TagInfo = null;
                return;
            }

            if (ecStore.IsEnabled) {
                ViewModel.IsBusy = true;
                await Task.Delay(10);

                Newtonsoft.Json.Linq.JObject nfc = new Newtonsoft.Json.Linq.JObject {
                    {"u", ViewModel.UserName.Value},
                    {"p", ViewModel.Password.Value}
                };
                try {
                    NFC.Publish(ViewModel.TagInfo, SyvatecHelpers.EncryptToBytes (nfc.ToString(Newtonsoft.Json.Formatting.None)));
                } catch (Exception ex) {
                    Console.WriteLine ("SettingsPage.NFC_Clicked: Throw Exceptions " + ex.Message);
                    ViewModel.IsBusy = false;
                    await Syvatec.DisplayAlert(ex.Message);
                    if (Device.RuntimePlatform != Device.iOS) {
                        EnableWriteTag(true);
                    }
                }
                ViewModel.TagInfo = null;
            }
        }

        /// <summary>
        /// Validates, then saves the connection, resetting local data first when host plus
        /// environment changed, and logs in. On success it unsubscribes, initialises sync objects,
        /// announces the login and leaves the page unless in init mode. Every exit path resets
        /// Saving and IsBusy.
        /// </summary>
        public async void Save_Clicked () {
            bool truncate=false;
            // For example, saved "hostAenv1" against current "hostAenv2" asks for confirmation;
            // Cancel aborts before anything changes, and Continue sets truncate.
            string dataSetKey=ecSyvatecHost.Text+ecEnvironment.Text;
            if (!string.IsNullOrEmpty(savedDataSetKey)){
                if (savedDataSetKey!=dataSetKey){
                    if (!await Syvatec.DisplayAlert (AppResources.Warning, AppResources.TheTablesWillBeResetContinue, AppResources.Continue, AppResources.Cancel)) {
                        return;
                    }

                    truncate=true;
                }
            }
            // Set before validation, so a TestConnection finishing during the save does not clear
            // the busy state.
            Saving=true;
            ViewModel.IsBusy=true;
            await Task.Delay (50);
            if (await ViewModel.Validate ()) {
                // Code, description and country are looked up in the picker's store list by
                // comparing each id as a string with Values["Store"]. FirstOrDefault gives null
                // when no store matches. The country is read from address.country.code and becomes
                // null when any level is missing.
                ViewModel.StoreCode=(ecStore.DataSource as DynamicObject[]).Where(i=>i["id"].ToString()==ViewModel.Values["Store"]).Select(i=>i["code"]?.ToString()).FirstOrDefault();
                ViewModel.StoreDescription=(ecStore.DataSource as DynamicObject[]).Where(i=>i["id"].ToString()==ViewModel.Values["Store"]).Select(i=>i["description"]?.ToString()).FirstOrDefault();
                ViewModel.StoreCountry=(ecStore.DataSource as DynamicObject[]).Where(i=>i["id"].ToString()==ViewModel.Values["Store"]).Select(i=>((i["address"] as DynamicObject)?["country"] as DynamicObject)?["code"]?.ToString()).FirstOrDefault();

               // Switching to another dataset discards everything tied to the old one: image
               // paths, cached setup JSON, image caches, header state, queued sync tasks and the
               // synced tables.
               if (truncate){
                    Preferences.Set("SplashImagePath", null);
                    Preferences.Set("LogoImagePath", null);
                    Preferences.Set("BackgroundImagePath", null);
                    Preferences.Set("HeaderImagePath", null);

                    Syvatec.Save_LocalSettings("jsonPosdevices", null, true);
                    Syvatec.Save_LocalSettings("jsonGetposiblesetup", null, true);
                    Syvatec.Save_LocalSettings("jsonGetcdcsetup", null, true);

                    // Both the memory and the disk cache are cleared, so images of the old server
                    // are not shown again.
                    FFImageLoading.ImageService.Instance.InvalidateMemoryCache();
                    await ImageService.Instance.InvalidateDiskCacheAsync();

                    Syvatec.HeaderImagePath=null;
                    Syvatec.HeaderImageIsDark=UISetup.HEADER_ISDARK;

                    try {
                        // Queued sync tasks are dropped before the upload and the table reset
                        // below.
                        Syvatec.SyncQueue.RemoveAllTasks();
                        await Syvatec.RealmDB(async realm=>{
                            // Pending changes of the sync objects that are not download-only (OneWay) are uploaded to the
                            // current server first. This must happen before the tables are cleared
                            // below, or they would be lost.
                            var items=realm.All<SyncObj>().Where(i=>i.ModeRaw!=(int)SyncTypeEnum.OneWay).ToList();
                            foreach (var item in items){
                                await SyvatecService.Syncronize(item.Name, WorkTaskEnum.Upload);
                            }

                            // Re-read so that every sync object, download-only ones included, is emptied,
                            // its table is removed and its package is deleted.
                            items=realm.All<SyncObj>().ToList();

                            // One write transaction empties each sync object and stores it again
                            // with update, removes every object of the class named after it, and
                            // deletes its package when it has one.
                            realm.Write(()=>{
                                foreach (var item in items){
                                    item.Clear();
                                    realm.Add(item, true);
                                    realm.DynamicApi.RemoveAll(item.Name);
                                    if (item.Package!=null){
                                        realm.Remove(item.Package);
                                    }
                                }
                            });
                        });

                        // Each add-in property is read from ViewModel.AddIn under setting key +
                        // "_" + property key, e.g. "A" and "B" give "A_B". An empty string stores
                        // null; any other value is converted to the property's declared type.
                        Connection connection=ViewModel.Connection;

                        foreach (var setting in Connection.AddInSettings){
                            foreach (var ele in setting.Value.Properties){
                                if (string.IsNullOrEmpty(ViewModel.AddIn[setting.Key + "_" + ele.Key].StringValue)){
                                    setting.Value.Properties[ele.Key].Value=null;
                                } else {
                                    setting.Value.Properties[ele.Key].Value=SyvatecHelpers.ChangeType(ViewModel.AddIn[setting.Key + "_" + ele.Key].StringValue, ele.Value.Type);
                                }
                            }
                        }

                        // The token is cleared before saving, so no token from an earlier session
                        // is stored with the new settings.
                        connection.AuthToken=null;
                        connection.Save(true);

                        // The shared connection is reloaded from the saved settings; the login
                        // below uses that instance.
                        SyvatecService.Connection.Reload();

                        await SyvatecService.WebSocketService.ResetSubscription();

                        // Other pages learn that the user is logged out and get the new storage
                        // status, both sent on the main thread.
                        Syvatec.InvokeOnMainThread(()=>{
                            MessagingCenter.Send<object, bool>(SyvatecService.MessageHub, "IsLogged", false);
                        });

                        Syvatec.InvokeOnMainThread(()=>{
                            MessagingCenter.Send<object, Xamarin.Forms.Color>(SyvatecService.MessageHub, "StorageStatus", Syvatec.GetStorageStatus());
                        });

                    } catch (Exception ex) {
                        Console.WriteLine ("SettingsPage.Save_Clicked: Throw Exceptions " + ex.Message);
                        // The tables were not reset and the settings not saved, so the save stops
                        // here and tells why instead of logging in as if it had succeeded.
                        await Syvatec.DisplayAlert (ex.Message);
                        Saving=false;
                        ViewModel.IsBusy = false;
                        return;
                    }
                } else {
                    // Same save without the reset: add-in values, token cleared, saved, reloaded,
                    // subscription reset.
                    Connection connection=ViewModel.Connection;

                    foreach (var setting in Connection.AddInSettings){
                        foreach (var ele in setting.Value.Properties){
                            if (string.IsNullOrEmpty(ViewModel.AddIn[setting.Key + "_" + ele.Key].StringValue)){
                                setting.Value.Properties[ele.Key].Value=null;
                            } else {
                                setting.Value.Properties[ele.Key].Value=SyvatecHelpers.ChangeType(ViewModel.AddIn[setting.Key + "_" + ele.Key].StringValue, ele.Value.Type);
                            }
                        }
                    }

                    connection.AuthToken=null;
                    connection.Save(true);

                    SyvatecService.Connection.Reload();

                    await SyvatecService.WebSocketService.ResetSubscription();
                }

                ViewModel.IsBusy = true;
                await Task.Delay (50);

                try {
                    // The finally block turns SettingsMode off again whether the login succeeds,
                    // fails or throws.
                    Syvatec.SettingsMode = true;
                    // Login errors are shown as alerts on the main thread. The truncate flag is
                    // passed on to the login.
                    if (!await SyvatecService.LoginAsync((exception)=>{
                        Syvatec.InvokeOnMainThread(async ()=>{
                            await Syvatec.DisplayAlert(exception.Message);
                        });
                    }, 
                    SyvatecService.Connection, false, truncate, true) 
                    ) {
                        // On a failed login the page stays open, no longer busy, so it can be
                        // corrected and saved again.
                        Saving=false;
                        ViewModel.IsBusy = false;
                        return;
                    }
                } finally {
                    Syvatec.SettingsMode = false;
                }

                // The device name is stored only after a successful login.
                Preferences.Set ("DeviceName", ViewModel.DeviceName.Value);

                // The null check keeps this to a single unsubscribe; afterwards
                // BarcodeSubscription drops any late scan.
                if (messageSubscriber!=null){
                    MessagingCenter.Unsubscribe<object, string> (messageSubscriber, "Barcode");
                    MessagingCenter.Unsubscribe<object, bool> (messageSubscriber, "NFCEnabled");
                    messageSubscriber=null;
                }

                Syvatec.InitSyncObj(true);

                MessagingCenter.Send<object, bool> (SyvatecService.MessageHub, "IsLogged", true);

                // In init mode the page stays where it is. Otherwise the home page is shown and
                // its title view set, or, when there is no home page, this modal page is popped.
                if (!_init){
                    if (Syvatec.HomePage!=null){
                        await Syvatec.HomePage.Show ();
                        await Task.Delay (50);
                        Syvatec.HomePage.SetTitleView ();
                    } else {
                        await Navigation.PopModalAsync ();
                    }
                }

                // The barcode reader is re-enabled only for a user who was logged in when the page
                // opened.
                if (Logged) {
                    MessagingCenter.Send<object>(SyvatecService.MessageHub, "EnableBarcode");
                }

                Saving=false;
                ViewModel.IsBusy = false;

            } else {
                Saving=false;
                ViewModel.IsBusy = false;
            }
        }

        /// <summary>
        /// Trial login with the current values. Token, lock session and store id are cleared and
        /// the timeout set to 15 seconds before logging in. On success it records the tested
        /// context, marks the view model connected, restores the store choice, refreshes
        /// dependencies and loads the store list into the picker. Exceptions are logged and count
        /// as failure. Returns whether the login succeeded.
        /// </summary>
        private async Task<bool> TestConnection () {
            bool result = false;
            testing=true;
            ViewModel.IsBusy = true;
            await Task.Delay (50);

            // Queued sync tasks are dropped before the connection values are changed.
            Syvatec.SyncQueue.RemoveAllTasks();

            try {
                Connection connection = ViewModel.Connection;
                connection.AuthToken=null;
                connection.LockSession=null;
                connection.StoreId=null;

                connection.Timeout=TimeSpan.FromSeconds(15);

                ViewModel.Connected = false;

                if (await SyvatecService.LoginAsync ((exception) => {
                    Syvatec.InvokeOnMainThread(async ()=>{
                        await Syvatec.DisplayAlert(exception.Message);
                        return;
                    });
                }, connection, false, false, false)) {

                    await Task.Delay (50);
                    // Built from the controls in the same order as in TextChanged, so unchanged
                    // fields compare equal there.
                    validateStoreContext=ecIsSecure.IsOn.ToString()+ecSyvatecHost.Text+ecEnvironment.Text+ecUserName.Text+ecPassword.Text;

                    ViewModel.Connected = true;

                    if (ViewModel.Values.ContainsKey ("Store")) {
                        ViewModel.Store.Value = ViewModel.Values["Store"];
                    }

                    await ViewModel.EngageDependency ("<null>");

                    DynamicObject[] _itemsSource_Store = await SyvatecService.GetLocalStore (connection);

                    // The picker is updated on the main thread. A null list disables it and NFC
                    // writing; with exactly one store its id is selected, e.g. a list with a
                    // single store of id 7 sets Values["Store"] to "7".
                    Syvatec.InvokeOnMainThread(async ()=>{
                        if (_itemsSource_Store != null) {
                            ecStore.DataSource = _itemsSource_Store;
                            ecStore.IsEnabled = true;
                            if (_itemsSource_Store.Count() == 1) {
                                ViewModel.Values["Store"]=(ecStore.DataSource as DynamicObject[])[0]["id"]?.ToString();
                            }
                        } else {
                            ecStore.DataSource = null;
                            ecStore.IsEnabled = false;
                        }

                        ViewModel.EnableWriteNFC=ecStore.IsEnabled;

                        await ViewModel.Validate ();
                    });

                    result = true;
                }

            } catch (Exception ex) {
                Console.WriteLine ("SettingsPage.TestConnection: Throw Exceptions " + ex.Message);
            }

            // On failure, validation runs so the fields show their errors.
            if (!result){
                await ViewModel.Validate ();
            }

            // During a save the busy state belongs to Save_Clicked and stays on.
            if (!Saving) {
                ViewModel.IsBusy = false;
            }

            testing=false;

            return result;
        }

        /// <summary>
        /// Explicit test; on success the page moves on to the next step.
        /// </summary>
        async void Button_Clicked (object sender, EventArgs e) {   

            if (await TestConnection ()) {
                ViewModel.NextStep ();
            }
        }

        /// <summary>
        /// Completing host, environment and user name moves focus to the next field; completing the
        /// password runs the test instead.
        /// </summary>
        void SyvatecHost_Completed (object sender, EventArgs e) {
            ecEnvironment.Focus ();
        }

        void SyvatecEnvironment_Completed (object sender, EventArgs e) {
            ecUserName.Focus ();
        }

        void UserName_Completed (object sender, EventArgs e) {
            ecPassword.Focus ();
        }

        void DeviceName_Completed (object sender, EventArgs e) {
            // Completing the device name moves focus to the store picker.
            ecStore.Focus ();
        }

        /// <summary>
        /// Same as the test button: a successful test advances to the next step.
        /// </summary>
        async void Password_Completed (object sender, EventArgs e) {
            if (await TestConnection ()) {
                ViewModel.NextStep ();
            }
        }

        /// <summary>
        /// Selects all of the entry's text on focus; a null text gives a selection length of 0.
        /// </summary>
        public void AddIn_Focused(object sender, Xamarin.Forms.FocusEventArgs e) {
            (sender as Entry).CursorPosition = 0;
            (sender as Entry).SelectionLength = (sender as Entry).Text?.Length ?? 0;
        }

        /// <summary>
        /// Moves focus to the next add-in field. The entry's fourth ancestor is taken as the
        /// StackLayout of fields and its third ancestor as this field's row. The index wraps, e.g.
        /// with 3 rows the last (index 2) goes to 0; a row not found gives -1 and also goes to 0. A
        /// target that is not an SfTextInputLayout gets no focus.
        /// </summary>
        public void AddIn_Completed(object sender, EventArgs e){
            Entry entry = sender as Entry;
            var view=(entry.Parent.Parent.Parent.Parent as StackLayout)?.Children;
            if (view!=null){
                int idx=view.IndexOf(entry.Parent.Parent.Parent as View);
                int next=idx+1>=view.Count ? 0 : idx+1;
                var field=view.ElementAt(next)  as Syncfusion.XForms.TextInputLayout.SfTextInputLayout;
                field?.InputView.Focus();
            }
        }

        /// <summary>
        /// Without NFC nothing happens. Otherwise publishing stops and TagInfo is cleared first.
        /// Enabling removes each handler before adding it, so repeated calls attach it only once;
        /// iOS also gets the cancel handler. Disabling only detaches the handlers.
        /// </summary>
        public void EnableWriteTag(bool enabled) {
            
            if (NFC.IsAvailable) {
                ViewModel.TagInfo=null;
                NFC.StopPublish();
                if (enabled) {
                    NFC.OnTagDiscovered -= NFC_OnTagDiscovered;
                    NFC.OnMessagePublished -= NFC_OnMessagePublished;
                    NFC.OnTagDiscovered += NFC_OnTagDiscovered;
                    NFC.OnMessagePublished += NFC_OnMessagePublished;
                    if (Device.RuntimePlatform== Device.iOS){
                        NFC.OnReadingSessionCancelled -= NFC_OnReadingSessionCancelled;
                        NFC.OnReadingSessionCancelled += NFC_OnReadingSessionCancelled;
                    }
                    NFC.StartPublish();
                } else {
                    NFC.OnTagDiscovered -= NFC_OnTagDiscovered;
                    NFC.OnMessagePublished -= NFC_OnMessagePublished;
                    if (Device.RuntimePlatform== Device.iOS){
                        NFC.OnReadingSessionCancelled -= NFC_OnReadingSessionCancelled;
                    }
                }
            }
        }

        /// <summary>
        /// A cancelled iOS session drops the tag and clears the busy state left by NFC_Clicked.
        /// </summary>
        private void NFC_OnReadingSessionCancelled(object sender, EventArgs e){
            ViewModel.TagInfo=null;
            ViewModel.IsBusy=false;
        }

        /// <summary>
        /// Clears the busy state left by NFC_Clicked, confirms the write and, except on iOS,
        /// re-arms publishing for another tag.
        /// </summary>
        private async void NFC_OnMessagePublished (object sender, EventArgs e) {
            ViewModel.IsBusy = false;
            await Syvatec.DisplayAlert (AppResources.NFCWritingWasSuccessful);
            if (Device.RuntimePlatform != Device.iOS) {
                EnableWriteTag (true);
            }
        }

        /// <summary>
        /// On iOS a discovered tag is written at once; on other platforms the write waits for
        /// NFC_Clicked. EnableWriteNFC follows whether the store picker is enabled.
        /// </summary>
        private async void NFC_OnTagDiscovered (object sender, ITagInfo tagInfo) {
            ViewModel.TagInfo = tagInfo;
            ViewModel.EnableWriteNFC=ecStore.IsEnabled;
            if (Device.RuntimePlatform== Device.iOS){
                await NFC_Clicked ();
            }
        }

        private void ContentPage_SizeChanged (object sender, EventArgs e) {
            ContentPage view=sender as ContentPage;
            // Shows the page size as the title, e.g. "360 640".
            Title=view.Width.ToString()+" "+view.Height.ToString();
        }

        /// <summary>
        /// Leaving the page stops tag publishing and detaches the NFC handlers.
        /// </summary>
        private void ContentPage_Disappearing (object sender, EventArgs e){
            EnableWriteTag (false);
        }

        /// <summary>
        /// Taps focus the picker only once it is enabled after a successful test.
        /// </summary>
        private void ecStore_Tapped (object sender, EventArgs e){
            if (ecStore.IsEnabled) {
                ecStore.Focus();
            }
        }

        /// <summary>
        /// Runs on each edit of the connection fields, and with null arguments from the secure
        /// switch. It is skipped while the page is hidden or a scan is filling fields. It warns
        /// once when host plus environment leave the saved dataset. It then enables the store
        /// picker and NFC writing only while the fields equal the last tested context, e.g.
        /// changing the password and changing it back re-enables the picker with the remembered
        /// store.
        /// </summary>
        private async void TextChanged (object sender, TextChangedEventArgs e) {
            if (ViewModel.IsVisible && !qrcode_reading){
                string storeContext=ecIsSecure.IsOn.ToString()+ecSyvatecHost.Text+ecEnvironment.Text+ecUserName.Text+ecPassword.Text;
                string dataSetKey=ecSyvatecHost.Text+ecEnvironment.Text;

                if (!string.IsNullOrEmpty(savedDataSetKey)){
                    if (savedDataSetKey!=dataSetKey){
                        if (!storage_changed){
                            storage_changed=true;
                            await Syvatec.DisplayAlert (AppResources.WarningTheTablesWillBeReset);
                        }
                    } else {
                        storage_changed=false;
                    }
                }

                if (validateStoreContext == storeContext){
                    ViewModel.Connected=true;
                    ViewModel.Store.Value=ViewModel.Values["Store"];
                    ecStore.IsEnabled=true;
                } else {
                    ViewModel.Connected=false;
                    ViewModel.Store.Value=null;
                    ecStore.IsEnabled=false;
                }

                ViewModel.EnableWriteNFC=ecStore.IsEnabled;

                // Validation is reset before it runs again.
                ViewModel.ResetValidation();
                await ViewModel.Validate();
            }

        }
        
        /// <summary>
        /// Toggling the switch counts as an edit, since the secure flag is part of the tested
        /// context.
        /// </summary>
        private void ecIsSecure_StateChanged (object sender, SwitchStateChangedEventArgs e){
            if (ViewModel.IsVisible){
                TextChanged(null, null);
            }
        }

    }
}
