/*
 * Drives a multi-step settings wizard: a connection step, a general step with device name and
 * store, and one step per add-in, whose input controls are built in code from
 * Models.Connection.AddInSettings. Init must run after construction, because it creates the field
 * objects, the commands and the per-add-in controls that everything else reads. The generated
 * controls bind by string path to entries of the AddIn dictionary, keyed "addinKey_settingKey".
 * Picker choices are recorded in Values and cascade to dependent pickers through EngageDependency.
 * Validate recomputes each step's validated flag and LastEnabledStep, and the Connection property
 * copies the current field values back into one shared Connection instance.
 */
using Newtonsoft.Json;
using Plugin.NFC;
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.TextInputLayout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syvatec.Forms.Resources;
using Syvatec.Forms.Models;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Views;
using Syvatec.Forms.ValidationRules;
using Syvatec.Forms.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace Syvatec.Forms.ViewModels
{
    public class SettingsViewModel : BaseViewModel, IViewModelSteps
    {
        /// <summary>
        /// Set and cleared within a single synchronous tap handler on a picker's trailing icon, so
        /// it only blocks re-entry during that call.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Re-entry guard for SaveCommand; it is also part of that command's CanExecute.
        /// </summary>
        private bool Saving;
        /// <summary>
        /// Re-entry guard for WriteNfcCommand; while it is true, CanExecute returns false, so the
        /// command cannot be started twice.
        /// </summary>
        private bool Writing;

        #region Fields

#pragma warning disable IDE1006 // Name conventions for static members
        /// <summary>
        /// Fallback values used by Init when the stored connection has no value; IsSecure_Default
        /// is nullable, and null counts as false.
        /// </summary>
        public static bool? IsSecure_Default;
        public static string SyvatecHost_Default;
        public static string SyvatecEnvironment_Default;
        public static string UserName_Default;
        public static string Password_Default;
#pragma warning restore IDE1006 // Name conventions for static members
        /// <summary>
        /// The single Connection instance, created once in the constructor; the Connection property
        /// writes the form values into it and returns this same object.
        /// </summary>
        private readonly Connection _connection;
        #endregion

        #region Properties
        public ValidatableObject<string> SyvatecHost { get; private set; }
        public bool IsSecure { get; set; }

        public ValidatableObject<string> SyvatecEnvironment { get; private set; }

        public ValidatableObject<string> UserName { get; private set; }
        public ValidatableObject<string> Password { get; private set; }

        public ValidatableObject<string> DeviceName { get; private set; }
        public ValidatableObject<string> Store { get; private set; }
        public string StoreCode { get; set; }
        public string StoreCountry { get; set; }
        public string StoreDescription { get; set; }

        /// <summary>
        /// Validatable objects for every add-in setting, keyed "addinKey_settingKey"; the generated
        /// controls bind to them through paths such as "AddIn[key].StringValue".
        /// </summary>
        public Dictionary<string, IValidatableObject> AddIn { get; private set; }

        public Dictionary<string, ChoicePicker> ChoicePickers { get; private set; }
        public Dictionary<string, Entry> Entries { get; private set; }
        /// <summary>
        /// Latest selected picker values by the same keys, plus a "Store" key that ResetValidation
        /// seeds; EngageDependency reads dependency values from here.
        /// </summary>
        public Dictionary<string, string> Values { get; private set; }

        private string ipAddress;
        public string IPAddress
        {
            get => ipAddress;
            set => SetProperty(ref ipAddress, value);
        }

        private ITagInfo tagInfo;
        public ITagInfo TagInfo
        {
            get => tagInfo;
            // A null tag turns NFC writing off; a non-null tag only re-evaluates the write
            // command's CanExecute, so EnableWriteNFC must be set separately to allow writing.
            set
            {
                SetProperty(ref tagInfo, value);

                if (value == null)
                {
                    EnableWriteNFC = false;
                    return;
                }

                // Runs on the main thread because CanExecuteChanged usually updates bound buttons;
                // WriteNfcCommand only exists once Init has run.
                Syvatec.InvokeOnMainThread(() => WriteNfcCommand.ChangeCanExecute());
            }
        }

        bool enableWriteNFC;
        public bool EnableWriteNFC
        {
            get => enableWriteNFC;
            set
            {
                SetProperty(ref enableWriteNFC, value);
                // EnableWriteNFC is one of the three conditions in WriteNfcCommand's CanExecute,
                // so every change must re-raise it.
                Syvatec.InvokeOnMainThread(() => WriteNfcCommand.ChangeCanExecute());
            }
        }

        public Command WriteNfcCommand { get; set; }
        public Command ShowQrCodeCommand { get; set; }
        public Command SaveCommand { get; set; }

        bool _validated;
        public bool Validated
        {
            get => _validated;
            set
            {
                SetProperty(ref _validated, value);
                // Validated is part of SaveCommand's CanExecute, so the Save button's enabled
                // state follows it.
                Syvatec.InvokeOnMainThread(() => SaveCommand.ChangeCanExecute());
            }
        }

        bool _connected;
        public bool Connected
        {
            get => _connected;
            set
            {
                // A change in connection state also sets the validated flag of whichever step is
                // current, which enables or disables that step's Next button through its binding.
                SetProperty(ref _connected, value);
                Syvatec.InvokeOnMainThread(() =>
                {
                    CurrentStep.Validated = value;
                    SaveCommand.ChangeCanExecute();
                });
            }
        }
        /// <summary>
        /// Left and top offset for the first step, chosen in the constructor from the platform and
        /// the device name.
        /// </summary>
        public Thickness Step1Margin { get; set; }
        #endregion
        #region Constructor
        readonly global::Syvatec.Forms.Views.SettingsPage _page;
        /// <summary>
        /// On iOS, a device whose name contains "Max" gets a -12 left offset and other iOS devices
        /// get -8, both with -8 at the top; every other platform gets -16 on the left and no
        /// vertical shift.
        /// </summary>
        public SettingsViewModel(global::Syvatec.Forms.Views.SettingsPage page) : base(page)
        {
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                if (DeviceInfo.Name.Contains("Max"))
                    Step1Margin = new Thickness(-12, -8, 0, 0);
                else
                    Step1Margin = new Thickness(-8, -8, 0, 0);
            }
            else
                Step1Margin = new Thickness(-16, 0, 0, 0);

            _page = page;
            _connection = new Connection(false);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Being async void, exceptions from Init cannot be caught by the caller; the only await is
        /// the Validate call at the end, so everything before it runs synchronously.
        /// </summary>
        public async void Init(Grid layout)
        {
            // The value is taken first from the stored connection, then from the static default,
            // and otherwise left null; an empty default also becomes null.
            SyvatecHost = new ValidatableObject<string>
            {
                Value = string.IsNullOrEmpty(_connection.SyvatecHost) ? (string.IsNullOrEmpty(SyvatecHost_Default) ? null : SyvatecHost_Default) : _connection.SyvatecHost,
                Label = AppResources.SyvatecHost
            };
            SyvatecHost.Validations.Add(new global::Syvatec.Forms.ValidationRules.IsNotNullOrEmptyRule<string>
            {
                ValidationMessage = AppResources.IsRequired
            });

            // The stored IsSecure flag is used only when a stored host exists. For example, with
            // no stored host and IsSecure_Default null, the result is false.
            IsSecure = string.IsNullOrEmpty(_connection.SyvatecHost) ? IsSecure_Default ?? false : _connection.IsSecure;

            SyvatecEnvironment = new ValidatableObject<string>
            {
                Value = string.IsNullOrEmpty(_connection.Environment) ? (string.IsNullOrEmpty(SyvatecEnvironment_Default) ? null : SyvatecEnvironment_Default) : _connection.Environment,
                Label = AppResources.Environment
            };
            SyvatecEnvironment.Validations.Add(new global::Syvatec.Forms.ValidationRules.IsNotNullOrEmptyRule<string>
            {
                ValidationMessage = AppResources.IsRequired
            });

            UserName = new ValidatableObject<string>
            {
                Value = string.IsNullOrEmpty(_connection.UserName) ? (string.IsNullOrEmpty(UserName_Default) ? null : UserName_Default) : _connection.UserName,
                Label = AppResources.UserName
            };
            UserName.Validations.Add(new global::Syvatec.Forms.ValidationRules.IsNotNullOrEmptyRule<string>
            {
                ValidationMessage = AppResources.IsRequired
            });

            // In SettingsMode the stored password is ignored and only the default, or null, is
            // offered.
            Password = new ValidatableObject<string>
            {
                Value = Syvatec.SettingsMode || string.IsNullOrEmpty(_connection.Password) ? (string.IsNullOrEmpty(Password_Default) ? null : Password_Default) : _connection.Password,
                Label = AppResources.Password
            };
            Password.Validations.Add(new global::Syvatec.Forms.ValidationRules.IsNotNullOrEmptyRule<string>
            {
                ValidationMessage = AppResources.IsRequired
            });

            DeviceName = new ValidatableObject<string>
            {
                Value = global::Syvatec.Forms.Services.SyvatecService.DeviceName,
                Label = AppResources.DeviceName
            };
            DeviceName.Validations.Add(new global::Syvatec.Forms.ValidationRules.IsNotNullOrEmptyRule<string>
            {
                ValidationMessage = AppResources.IsRequired
            });

            // Store has no static default; an empty stored id becomes null, so the required rule
            // fails until a store is chosen.
            Store = new ValidatableObject<string>
            {
                Value = string.IsNullOrEmpty(_connection.StoreId) ? null : _connection.StoreId,
                Description = _connection.StoreDescription,
                Label = AppResources.Store
            };
            Store.Validations.Add(new global::Syvatec.Forms.ValidationRules.IsNotNullOrEmptyRule<string>
            {
                ValidationMessage = AppResources.IsRequired
            });
            StoreCountry = _connection.StoreCountry;
            StoreCode = _connection.StoreCode;
            StoreDescription = _connection.StoreDescription;

            // Requires a successful password prompt; if it fails, nothing happens and IsBusy is
            // untouched.
            ShowQrCodeCommand = new Command(async () =>
            {
                if (await Syvatec.PasswordRequest())
                {
                    IsBusy = true;

                    await Task.Delay(50);

                    // Picker values come first, then entry texts, each under its
                    // "addinKey_settingKey" key.
                    List<QRCode_pair> addin = new();
                    foreach (var dictItem in ChoicePickers)
                    {
                        addin.Add(new QRCode_pair
                        {
                            key = dictItem.Key,
                            value = dictItem.Value.SelectedValue
                        });
                    }
                    foreach (var dictItem in Entries)
                    {
                        addin.Add(new QRCode_pair
                        {
                            key = dictItem.Key,
                            value = dictItem.Value.Text
                        });
                    }
                    ScanQRCode scanQRCode = new()
                    {
                        login = new QRCode_login
                        {
                            username = UserName.Value,
                            password = Password.Value
                        }
                    };
                    scanQRCode.settings = new QRCode_settings
                    {
                        syvatechost = IsSecure
                            ? "https://" + SyvatecHost.Value
                            : "http://" + SyvatecHost.Value,
                        environment = SyvatecEnvironment.Value,
                        store = Values["Store"],
                        devicename = DeviceName.Value
                    };
                    scanQRCode.addin = addin.ToArray();

                    // Null properties are left out and the JSON is compact; the resulting string
                    // is encrypted and handed to the QR page for display.
                    var settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Formatting = Formatting.None
                    };
                    var encrypted = SyvatecHelpers.Encrypt(JsonConvert.SerializeObject(scanQRCode, settings));

                    await (Page as SettingsPage).Navigation.PushAsync(new QRCodePage(encrypted));
                    IsBusy = false;
                }
            });

            // Disables itself while running, then asks for the password. On iOS, writing is handed
            // to the page; elsewhere a waiting popup is shown.
            WriteNfcCommand = new Command(async () =>
            {
                if (Writing) return;
                Writing = true;
                Syvatec.InvokeOnMainThread(() => WriteNfcCommand.ChangeCanExecute());

                if (await Syvatec.PasswordRequest())
                {
                    if (Device.RuntimePlatform == "iOS")
                        _page.EnableWriteTag(true);
                    else
                    {
                        var popup = new WaitingNFCPopup();
                        await popup.Show();

                        // Polls every 100 ms until some code sets TagInfo or the user cancels the
                        // popup; the popup is hidden only on the non-cancel path.
                        while (TagInfo == null && !popup.Cancel)   //Force a modal because of the not async command waiting for a NFC read
                            await Task.Delay(100);

                        if (!popup.Cancel)
                        {
                            await popup.Hide();
                            await _page.NFC_Clicked();
                        }
                        popup = null;
                    }
                }
                // Always reached after the password prompt, whatever its result, so the command
                // becomes executable again.
                Writing = false;
                Syvatec.InvokeOnMainThread(() => WriteNfcCommand.ChangeCanExecute());
            }, () => NFC.IsAvailable && EnableWriteNFC && !Writing);

            // Save_Clicked is called synchronously, so Saving stays true only while that call
            // runs; CanExecute also requires both Validated and Connected.
            SaveCommand = new Command(() => {
                if (Saving) return;
                Saving = true;
                Syvatec.InvokeOnMainThread(() => SaveCommand.ChangeCanExecute());

                _page.Save_Clicked();

                Saving = false;
                Syvatec.InvokeOnMainThread(() => SaveCommand.ChangeCanExecute());
            }, () => (!Saving && Validated && Connected));

            #region Build Settings UI
            // The dictionaries are created anew on every Init, which drops any earlier control
            // registrations.
            AddIn = new Dictionary<string, IValidatableObject>();
            ChoicePickers = new Dictionary<string, ChoicePicker>();
            Entries = new Dictionary<string, Entry>();
            Values = new Dictionary<string, string>();

            // Step 0 is the connection step and the only one enabled at first, and step 1 is the
            // general step. Each add-in step gets Index equal to its position in the list, so with
            // two add-ins they become 2 and 3.
            var steps = new List<StepItem> {
                new StepItem { Index = 0, Title = AppResources.SyvatecSettings, ViewModel = this, IsEnabled = true},
                new StepItem { Index = 1, Title = AppResources.GeneralSettings, ViewModel = this}
            };
            foreach (var addin in Models.Connection.AddInSettings)
            {
                steps.Add(new StepItem
                {
                    Index = steps.Count(),
                    Title = string.Format(AppResources._Settings, addin.Value.Title),
                    ViewModel = this
                });
            }

            // i starts at 1 and is incremented before use, so the first add-in maps to step 2.
            // This matches the step list only because the same collection is enumerated in the
            // same order both times.
            var i = 1;
            foreach (var addin in Models.Connection.AddInSettings)
            {
                i++;
                var addinLayout = new StackLayout
                {
                    Margin = new Thickness(0, 8, 0, 8),
                    Padding = 0,
                    Spacing = 8
                };

                foreach (var setting in addin.Value.Properties)
                {
                    // Builds a ValidatableObject<T> for the setting's declared type by reflection
                    // and works with it through the non-generic interface; the value travels as a
                    // string.
                    var _setting = (IValidatableObject)Activator.CreateInstance(typeof(ValidatableObject<>).MakeGenericType(setting.Value.Type));
                    _setting.Label = setting.Value.Label;
                    _setting.StringValue = setting.Value.Value?.ToString();
                    _setting.Mandatory = setting.Value.Mandatory;

                    // For example, add-in "Pay" with setting "Mode" gives the key "Pay_Mode".
                    // Dictionary.Add throws on a duplicate key, so key pairs that join to the same
                    // string cannot coexist.
                    AddIn.Add(addin.Key + "_" + setting.Key, _setting);
                    steps[i].ValidatableAddIn.Add(_setting);

                    SfTextInputLayout inputLayout;
                    // A setting that has an item-source function becomes a picker; any other
                    // setting becomes a free text entry.
                    if (setting.Value.GetItemsSource != null)
                    {
                        #region Choice-type
                        ChoicePicker choice = new()
                        {
                            Title = setting.Value.Label,
                            Converter = setting.Value.Converter,
                            ChoicesBindingName = setting.Value.ChoicesBindingName,
                            AllowEmpty = !_setting.Mandatory
                        };

                        choice.SetDynamicResource(VisualElement.StyleProperty, "ChoicePicker_OnSurface");
                        choice.SetBinding(ChoicePicker.SelectedValueProperty, "AddIn[" + addin.Key + "_" + setting.Key + "].StringValue");
                        choice.SelectedIndexChanged += async (s, e) =>
                        {
                            // Selection changes made while the view model is not visible, such as
                            // programmatic resets, are ignored.
                            if (!this.IsVisible) return;

                            var key = addin.Key + "_" + setting.Key;
                            Values[key] = choice.SelectedValue;
                            // Records the choice, then reloads pickers that depend on this key and
                            // revalidates all steps.
                            Syvatec.InvokeOnMainThread(async () =>
                            {
                                await EngageDependency(key);
                                await Validate();
                            });
                        };

                        // Pickers start disabled; EngageDependency enables one once its data
                        // source has loaded.
                        choice.IsEnabled = false;

                        ChoicePickers.Add(addin.Key + "_" + setting.Key, choice);

                        var icon = new Label
                        {                           
                            Style = (Style)Syvatec.App.Resources["ICON"],
                            Text = Alias.arrow_drop_down,    //Keyboard arrow down
                            HorizontalOptions = LayoutOptions.End,
                            VerticalOptions = LayoutOptions.Center
                        };
                        icon.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive");
                        var grid = new Grid { Padding = new Thickness(0, 0, 4, 0) };
                        grid.Children.Add(icon);

                        var tapGesture = new TapGestureRecognizer();
                        // Tapping the arrow icon opens the picker only if it is enabled and
                        // already has choices.
                        tapGesture.Tapped += (s, e) =>
                        {
                            if (busy) return;
                            busy = true;

                            if (choice.IsEnabled && choice.DataSource != null)
                                choice.Focus();

                            busy = false;
                        };
                        grid.GestureRecognizers.Add(tapGesture);

                        inputLayout = new SfTextInputLayout
                        {
                            InputView = choice,
                            TrailingView = grid
                        };

                        if (_setting.Mandatory)
                            inputLayout.HelperText = AppResources.Required;
                        #endregion
                    }
                    else
                    {
                        Entry entry = new()
                        {
                            IsSpellCheckEnabled = false,
                            IsTextPredictionEnabled = false,
                        };

                        entry.SetDynamicResource(VisualElement.StyleProperty, "Entry_OnSurface");
                        entry.SetBinding(Entry.TextProperty, "AddIn[" + addin.Key + "_" + setting.Key + "].StringValue");
                        // Completion and focus events are handled by the page rather than here.
                        entry.Completed += _page.AddIn_Completed;
                        entry.Focused += _page.AddIn_Focused;

                        // Nullable types are unwrapped before the name check, so int? maps to
                        // "Int32" and gets a numeric keyboard; other types, decimals included, get
                        // the plain keyboard.
                        var type = Nullable.GetUnderlyingType(setting.Value.Type) ?? setting.Value.Type;
                        switch (type.Name)
                        {
                            case "Int32":
                                entry.Keyboard = Keyboard.Numeric;
                                break;
                            case "Int64":
                                entry.Keyboard = Keyboard.Numeric;
                                break;
                            default: entry.Keyboard = Keyboard.Plain; break;
                        }

                        Entries.Add(addin.Key + "_" + setting.Key, entry);

                        inputLayout = new SfTextInputLayout
                        {
                            InputView = entry
                        };

                        if (_setting.Mandatory)
                            inputLayout.HelperText = AppResources.Required;
                    }

                    inputLayout.SetDynamicResource(VisualElement.StyleProperty, "InputLayout_OnSurface");
                    // The hint, error text and error flag all come from the same AddIn entry as
                    // the control's value.
                    inputLayout.SetBinding(SfTextInputLayout.HintProperty, "AddIn[" + addin.Key + "_" + setting.Key + "].Label");
                    inputLayout.SetBinding(SfTextInputLayout.ErrorTextProperty, "AddIn[" + addin.Key + "_" + setting.Key + "].Error");
                    inputLayout.SetBinding(SfTextInputLayout.HasErrorProperty, "AddIn[" + addin.Key + "_" + setting.Key + "].HasError");

                    addinLayout.Children.Add(inputLayout);
                }

                // Only the last add-in step gets a Save button bound to SaveCommand; earlier steps
                // get a Next button enabled by CurrentStep.Validated. Both are followed by a
                // 72-unit spacer.
                if (i == steps.Count - 1)
                {
                    var _saveButton = new SfButton
                    {
                        Style = (Style)Syvatec.App.Resources["CONTAINED"],
                        Text = AppResources.Save.ToUpper(),
                        HorizontalOptions = LayoutOptions.End
                    };
                    _saveButton.SetBinding(SfButton.CommandProperty, "SaveCommand");

                    var grid = new Grid { Padding = 0, Margin = new Thickness(16, 12) };
                    grid.Children.Add(_saveButton);
                    addinLayout.Children.Add(grid);
                    addinLayout.Children.Add(new StackLayout { HeightRequest = 72 });
                }
                else
                {
                    var _nextButton = new SfButton
                    {
                        Style = (Style)Syvatec.App.Resources["CONTAINED"],
                        Text = AppResources.Next.ToUpper(),
                        HorizontalOptions = LayoutOptions.End
                    };
                    _nextButton.SetBinding(SfButton.IsEnabledProperty, "CurrentStep.Validated");
                    _nextButton.Clicked += (s, e) => NextStep();

                    var grid = new Grid { Padding = 0, Margin = new Thickness(16, 12) };
                    grid.Children.Add(_nextButton);
                    addinLayout.Children.Add(grid);
                    addinLayout.Children.Add(new StackLayout { HeightRequest = 72 });
                }

                var scroll = new ScrollView
                {
                    Content = addinLayout,
                };
                // Each add-in step's scroll view sits in grid row 1 and is visible only while
                // Steps[i].Selected is true, so only the current step shows.
                Grid.SetRow(scroll, 1);
                scroll.SetBinding(VisualElement.IsVisibleProperty, string.Format("Steps[{0}].Selected", i));

                layout.Children.Add(scroll);
            }
            #endregion

            Steps = steps;

            // Each step after the first takes 56 units, plus 8. For example, four steps give 3 ×
            // 56 + 8 = 176.
            StepHeight = (steps.Count - 1) * 56 + 8;
            FrontLayerMargin = new Thickness(0, 56, 0, 0);
            // Steps must already be assigned here, because the CurrentStep setter indexes into it.
            CurrentStep = steps.First();

            // Validates automatically only when there is no stored host but a default host exists,
            // so the first step can start out valid.
            if (string.IsNullOrEmpty(_connection.SyvatecHost) && !string.IsNullOrEmpty(SyvatecHost_Default)) await Validate();
        }

        #endregion

        #region Drop-Down Steps

        private bool isBackLayerRevealed;
        public bool IsBackLayerRevealed
        {
            get => isBackLayerRevealed;
            set
            {
                SetProperty(ref isBackLayerRevealed, value);
                // NoBackLayerRevealed is computed from this field, so its change notification is
                // raised by hand.
                OnPropertyChanged("NoBackLayerRevealed");
            }
        }
        public bool NoBackLayerRevealed => !isBackLayerRevealed;

        private Thickness frontLayerMargin;
        public Thickness FrontLayerMargin
        {
            get => frontLayerMargin;
            set => SetProperty(ref frontLayerMargin, value);
        }

        private List<StepItem> steps;
        public List<StepItem> Steps
        {
            get => steps;
            set
            {
                SetProperty(ref steps, value);
                // The derived lists are rebuilt on every read, so bindings need the explicit
                // notifications raised here.
                OnPropertyChanged("StepsSkip1");
                OnPropertyChanged("StepsTake1");
            }
        }
        public List<StepItem> StepsSkip1 => steps.Skip(1).ToList();
        public List<StepItem> StepsTake1 => steps.Take(1).ToList();

        private double stepHeight;
        public double StepHeight
        {
            get => stepHeight;
            set => SetProperty(ref stepHeight, value);
        }
        private StepItem currentStep;

        /// <summary>
        /// Jumps to the step index that Validate last computed as the furthest enabled one.
        /// </summary>
        public void GotoLastEnabled()
        {
            CurrentStep = Steps[LastEnabledStep];
        }

        /// <summary>
        /// Stays put on the last step; Next relies on each step's Index matching its list position.
        /// </summary>
        public void NextStep()
        {
            if (currentStep.Index < Steps.Count - 1)
                CurrentStep = Steps[currentStep.Index + 1];
        }

        /// <summary>
        /// Stays put on the first step.
        /// </summary>
        public void PrevStep()
        {
            if (currentStep.Index > 0)
                CurrentStep = Steps[currentStep.Index - 1];
        }

        public bool HasNFC { get; set; }
        public bool IsLogged { get; set; }
        /// <summary>
        /// The first step counts as "not first" once the user is logged in.
        /// </summary>
        public bool NoFirstStep => currentStep.Index != 0 || IsLogged;
        public StepItem CurrentStep
        {
            get => currentStep;
            // The assigned step's Index is used to look it up in Steps, so it must match the
            // step's position. The title shows a 1-based position out of the total; index 2 of 4
            // steps reads as step 3 of 4.
            set
            {
                SetProperty(ref currentStep, value);
                var index = currentStep.Index;
                Title = string.Format(AppResources.StepOf, index + 1, Steps.Count);
                StepTitle = Steps[index].Title;
                // Exactly one step is left Selected, which drives which step layout is visible
                // through the Steps[i].Selected bindings.
                for (var i = 0; i < Steps.Count; i++)
                    Steps[i].Selected = false;
                Steps[index].Selected = true;
                OnPropertyChanged("Steps");
                OnPropertyChanged("WriteNFCIsVisible");
                OnPropertyChanged("QrCodeIsVisible");
                OnPropertyChanged("NoFirstStep");
                OnPropertyChanged("NoLastStep");
            }
        }

        /// <summary>
        /// The QR code is offered only on the last step; NFC writing additionally requires HasNFC.
        /// </summary>
        public bool QrCodeIsVisible => currentStep.Index == Steps.Count - 1;
        public bool WriteNFCIsVisible => currentStep.Index == Steps.Count - 1 && HasNFC;

        private int lastEnabledStep;
        public int LastEnabledStep
        {
            get => lastEnabledStep;
            set
            {
                SetProperty(ref lastEnabledStep, value);
                // NoLastStep depends on LastEnabledStep, so its notification is raised here as
                // well as from CurrentStep.
                OnPropertyChanged("NoLastStep");
            }
        }
        /// <summary>
        /// True while the user can still move forward to a step that Validate marked as reachable.
        /// </summary>
        public bool NoLastStep => currentStep.Index < LastEnabledStep;

        private string stepTitle;
        public string StepTitle
        {
            get => stepTitle;
            set => SetProperty(ref stepTitle, value);
        }
        #endregion

        #region Dependencias ChoicePicker
        /// <summary>
        /// Empties and drops the dictionaries before base disposal; code that reads them afterwards
        /// would meet null.
        /// </summary>
        protected override void Dispose(bool b)
        {
            AddIn?.Clear();
            AddIn = null;
            ChoicePickers?.Clear();
            ChoicePickers = null;
            Entries?.Clear();
            Entries = null;
            Values?.Clear();
            Values = null;
            base.Dispose(b);
        }
        /// <summary>
        /// Passing "&lt;null&gt;" first clears every picker's data source, so all pickers are
        /// reloaded. For each picker, the ones that list the given name among their dependencies
        /// reload from the current values of all their dependencies, independent ones load only if
        /// they have no source yet, and the rest are left alone.
        /// </summary>
        public async Task EngageDependency(string name)
        {
            if (name == "<null>")
            {
                foreach (var addin in Models.Connection.AddInSettings)
                {
                    foreach (var setting in addin.Value.Properties)
                    {
                        var key = addin.Key + "_" + setting.Key;
                        if (ChoicePickers.ContainsKey(key))
                            ChoicePickers[key].DataSource = null;
                    }
                }
            }

            foreach (var addin in Models.Connection.AddInSettings)
            {
                foreach (var setting in addin.Value.Properties)
                {
                    var key = addin.Key + "_" + setting.Key;
                    if (ChoicePickers.ContainsKey(key))
                    {
                        var picker = ChoicePickers[key];
                        if (setting.Value.DependingOn?.Contains(name) == true)
                        {
                            var values = new List<object>();
                            // The Values indexer throws if a dependency key was never recorded, so
                            // every dependency key must already be present in Values.
                            foreach (string dependingOn in setting.Value.DependingOn)
                                if (!string.IsNullOrEmpty(Values[dependingOn]))
                                    values.Add(Values[dependingOn]);

                            // Every dependency needs a non-empty value. For example, with
                            // DependingOn {"A_x","A_y"}, A_x="1" and A_y="", only 1 of 2 values is
                            // present, so the picker is cleared and disabled.
                            if (values.Count() != setting.Value.DependingOn.Count())
                            {
                                picker.SelectedValue = null;
                                picker.IsEnabled = false;
                                continue;
                            }

                            object[] dataSource = null;           //If not yet connected, the source is null
                            if (Connected)
                                try { dataSource = await setting.Value.GetItemsSource(Connection, values.ToArray()); }
                                catch (Exception ex2) { Console.WriteLine("SettingsViewModel.EngageDependency (1): Throw Exceptions " + ex2.Message); await Syvatec.DisplayAlert(ex2.Message); }

                            if (dataSource != null)
                            {
                                ChoicePickers[key].DataSource = dataSource;
                                // Restores the earlier choice for this key if one was recorded and
                                // is non-empty.
                                if (Values.ContainsKey(key) && !string.IsNullOrEmpty(Values[key]))
                                    picker.SelectedValue = Values[key];
                                picker.IsEnabled = true;
                            }
                            else
                            {
                                picker.SelectedValue = null;
                                picker.IsEnabled = false;
                            }
                        }
                        else if (setting.Value.DependingOn == null)
                        {
                            if (ChoicePickers[key].DataSource != null)
                                continue;

                            object[] dataSource = null;           //If not yet connected, the source is null
                            if (Connected)
                                try { dataSource = await setting.Value.GetItemsSource(Connection, null); }
                                catch (Exception ex3) { Console.WriteLine("SettingsViewModel.EngageDependency (2): Throw Exceptions " + ex3.Message); await Syvatec.DisplayAlert(ex3.Message); }

                            if (dataSource != null)
                            {
                                ChoicePickers[key].DataSource = dataSource;
                                if (Values.ContainsKey(key) && !string.IsNullOrEmpty(Values[key]))
                                    picker.SelectedValue = Values[key];
                                picker.IsEnabled = true;
                            }
                            else
                            {
                                picker.SelectedValue = null;
                                picker.IsEnabled = false;
                            }
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// The getter has side effects: each read overwrites the shared instance with the current
        /// field values. The store id is upper-cased, and a null store stays null.
        /// </summary>
        public Connection Connection
        {
            get
            {
                _connection.IsSecure = IsSecure;
                _connection.SyvatecHost = SyvatecHost.Value;
                _connection.Environment = SyvatecEnvironment.Value;
                _connection.UserName = UserName.Value;
                _connection.Password = Password.Value;
                _connection.StoreId = Store.Value?.ToUpper(); ;
                _connection.StoreCode = StoreCode;
                _connection.StoreDescription = StoreDescription;
                _connection.StoreCountry = StoreCountry;
                _connection.DeviceName = DeviceName.Value;

                return _connection;
            }
        }

        /// <summary>
        /// Forgets all recorded picker values but seeds "Store" with null so that later indexer
        /// reads of that key succeed. Steps 0 and 1 keep their state; every add-in step is marked
        /// unvalidated and its settings are cleared. Steps must already exist.
        /// </summary>
        public void ResetValidation()
        {
            if (Values != null)
            {
                Values.Clear();
                Values.Add("Store", null);
            }

            for (var i = 2; i < Steps.Count; i++)   //Les steps 0 i 1 no són settings d'AddIns
            {
                Steps[i].Validated = false;
                foreach (var setting in Steps[i].ValidatableAddIn)
                    setting.StringValue = null;
            }
        }

        public async Task<bool> Validate()
        {
            // ConfigureAwait(true) resumes on the captured context, so the properties set below
            // raise change notifications from the same context. With &=, every rule runs, and its
            // error appears even after an earlier field has failed.
            var validated = await SyvatecHost.Validate().ConfigureAwait(true);
            validated &= await SyvatecEnvironment.Validate().ConfigureAwait(true);
            validated &= await UserName.Validate().ConfigureAwait(true);
            validated &= await Password.Validate().ConfigureAwait(true);
            Validated = validated;
            Steps[0].Validated = Validated;

            validated = await DeviceName.Validate().ConfigureAwait(true);
            validated &= await Store.Validate().ConfigureAwait(true);
            // Overall Validated is the connection fields and the general fields combined, and it
            // ignores Connected; step 1 also requires a live connection.
            Validated &= validated;
            Steps[1].Validated = validated && Connected;

            var i = 2;
            while (i < Steps.Count)
            {
                validated = true;
                foreach (var setting in Steps[i].ValidatableAddIn)
                    if (setting.Mandatory)
                        validated &= await setting.Validate().ConfigureAwait(true);

                // Each add-in step chains on the previous one and checks only its mandatory
                // settings. For example, if step 2 fails, step 3 is unvalidated even when its own
                // fields are valid.
                Steps[i].Validated = Steps[i - 1].Validated && validated && Connected;
                Validated &= validated;

                i++;
            }

            // Walks forward until the first step whose IsEnabled is false. For example, with steps
            // 0 to 2 enabled and step 3 disabled the result is 2; it stays 0 even when step 0
            // itself is disabled.
            var lastEnabled = 0;
            for (i = 0; i < Steps.Count; i++)
            {
                if (!Steps[i].IsEnabled) break;
                lastEnabled = i;
            }

            LastEnabledStep = lastEnabled;

            return Validated;
        }
    }
}
