/*
 * Backs a multi-step customer data capture wizard. The constructor loads the country list from
 * Realm. CreateDynamicPages builds one step per configured enrollment section in parallel, then
 * appends optional signature and privacy, password, join card, confirmation and activation steps
 * according to Setup.setup keys. On the main thread it then attaches every step view to the
 * layout, shows the first step and signals DynamicPagesCreated. AddRequestPassword builds the
 * No/Yes password step, which adds or removes its two fields from the step's checks. Entries bind
 * to the AddIn dictionary by string key. FinishDisplay builds the closing message, broadcasts
 * refresh messages and closes the modal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Realms;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services;
using Syvatec.Forms.ValidationRules;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms;
using AlreRa.Forms.Helpers;
using AlreRa.Forms.Models;
using AlreRa.Forms.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Label = Forms9Patch.Label;
using Application = Xamarin.Forms.Application;
using Color = Xamarin.Forms.Color;
using ContentPage = Xamarin.Forms.ContentPage;
using DeviceInfo = Xamarin.Essentials.DeviceInfo;
using Grid = Xamarin.Forms.Grid;
using ScrollView = Xamarin.Forms.ScrollView;
using SfButton = Syncfusion.XForms.Buttons.SfButton;
using SfLinearProgressBar = Syncfusion.XForms.ProgressBar.SfLinearProgressBar;
using SfSegmentedControl = Syncfusion.XForms.Buttons.SfSegmentedControl;
using SfSegmentItem = Syncfusion.XForms.Buttons.SfSegmentItem;
using SfTextInputLayout = Syncfusion.XForms.TextInputLayout.SfTextInputLayout;
using StackLayout = Xamarin.Forms.StackLayout;

namespace AlreRa.Forms.ViewModels
{
    public partial class CustomerDataCaptureViewModel : BaseViewModel
    {
        public bool Saving = false;
        private bool? EmailActivation;
        /// <summary>
        /// Has three states. FinishDisplay reads only false as an aborted SMS check, so null and
        /// true are treated the same there.
        /// </summary>
        private bool? SMSActivation;
        private bool _validated = false;
        private readonly CustomerDataCapturePage _page;
        private MaterialSignaturePad SignaturePad;
        /// <summary>
        /// FinishText shows Abort while this token is non-empty and Finish otherwise.
        /// </summary>
        private string SMSToken;
        private ObservableCollection<jsonRecord> countries;
        private ObservableCollection<jsonRecord> provinces;
        private ObservableCollection<jsonRecord> cities;
        private ObservableCollection<jsonRecord> zipCodes;
        private bool EmptyMunicipalityZipCode = false;
        private bool updatingPassword;
        private bool updatingPasswordEnabled;
        private bool updatingData;
        public bool HideRequestPassword { get; set; } = true;
        /// <summary>
        /// old_email and old_phone are compared with the current Email and Phone values in
        /// FinishDisplay to tell which contact fields changed.
        /// </summary>
        private string old_email;
        private string old_phone;
        private string old_password;
        private int lastEnabledStep = -1;
        private SfSegmentedControl scRequestPassword;
        private bool addIssueStore;
        private bool show_activation;
        private bool busy;
        private bool isBackLayerRevealed;
        private Thickness frontLayerMargin;
        private List<StepItem> steps;
        private double stepHeight;
        private StepItem currentStep;
        private string stepTitle;
        private bool foundZipCode;
        private int allProvinceCount = 0;
        private List<jsonRecord> zipcode_province;
        private List<jsonRecord> zipcode_city;

        //PrivacyURL
        private string PrivacyUrl = string.Empty;
        /// <summary>
        /// Static, so a single page object is shared by every instance of this view model.
        /// </summary>
        private static PdfViewerPage PdfViewerPage;
        private bool HasPageConsensiAppeared;
        private bool loading;

        /// <summary>
        /// A null CurrentStep falls back to -2, which never equals JoinCardIndex, not even its
        /// default of -1. So without a current step this is false, and it also needs a barcode
        /// reader.
        /// </summary>
        public bool JoinCard => (CurrentStep?.Index ?? -2) == JoinCardIndex && BarcodeReaderAvailable;
        public string CustomerId { get; set; }
        public bool ZipCodeBeforeProvince { get; set; }
        public bool IsContact { get; set; }
        public string FinishText
        {
            get
            {
                if (!string.IsNullOrEmpty(SMSToken))
                    return Resources.AppResources.Abort.ToUpper();
                else
                    return Resources.AppResources.Finish.ToUpper();
            }
        }
        public bool Validated { get => _validated; set => SetProperty(ref _validated, value); }

        public ValidatableObject<string> Country { get; private set; }
        public ValidatableObject<string> Province { get; private set; }
        public ValidatableObject<string> City { get; private set; }
        public ValidatableObject<string> ZipCode { get; private set; }
        public ValidatableObject<string> Phone { get; private set; }
        public ValidatableObject<string> Email { get; private set; }
        public ValidatableObject<string> Card { get; private set; }

        public ValidatableObject<string> Password { get; private set; }
        public ValidatableObject<string> VerifyPassword { get; private set; }
        public ValidatableObject<bool> SignatureNotBlank { get; private set; }
        public SignatureObject SignatureObject { get; set; }
        public int PrivacyHash { get; set; }
        /// <summary>
        /// Entries bind through indexer paths such as AddIn[password_3].StringValue, so a key must
        /// be added here before its binding is set.
        /// </summary>
        public ConcurrentDictionary<string, IValidatableObject> AddIn { get; private set; } = new ConcurrentDictionary<string, IValidatableObject>();
        /// <summary>
        /// Keyed by the enrollment property. FinishDisplay searches these keys for a property named
        /// "name" to build its greeting.
        /// </summary>
        public ConcurrentDictionary<jsonProperty, IValidatableObject> EnrollmentData { get; private set; } = new ConcurrentDictionary<jsonProperty, IValidatableObject>();
        /// <summary>
        /// -1 means no step has been marked as the join card step.
        /// </summary>
        public int JoinCardIndex { get; set; } = -1;
        public List<string> PrivacyKeys { get; private set; } = new List<string>();
        public bool Loading { get; set; } = true;
        public ObservableCollection<jsonRecord> Countries { get => countries; set => SetProperty(ref countries, value); }

        public ObservableCollection<jsonRecord> Provinces
        {
            get => provinces;
            // The Has and No flags are computed from the field, so they are raised by hand here.
            // Without this, bound views would keep showing the old state.
            set
            {
                SetProperty(ref provinces, value);
                OnPropertyChanged(nameof(HasProvinces));
                OnPropertyChanged(nameof(NoProvinces));
            }
        }
        /// <summary>
        /// A null list and an empty list both count as having no provinces; the city and zip code
        /// pairs below follow the same rule.
        /// </summary>
        public bool HasProvinces => provinces != null && provinces.Count > 0;

        public bool NoProvinces => provinces == null || provinces.Count == 0;

        public ObservableCollection<jsonRecord> Cities
        {
            get => cities;
            set
            {
                SetProperty(ref cities, value);
                OnPropertyChanged(nameof(HasCities));
                OnPropertyChanged(nameof(NoCities));
            }
        }

        public bool HasCities => cities != null && cities.Count > 0;
        public bool NoCities => cities == null || cities.Count == 0;

        public ObservableCollection<jsonRecord> ZipCodes
        {
            get => zipCodes;
            set
            {
                SetProperty(ref zipCodes, value);
                OnPropertyChanged(nameof(HasZipCodes));
                OnPropertyChanged(nameof(NoZipCodes));
            }
        }
        public bool HasZipCodes => zipCodes != null && zipCodes.Count > 0;
        public bool NoZipCodes => zipCodes == null || zipCodes.Count == 0;
        public Thickness Step1Margin { get; set; }
        /// <summary>
        /// Starts unsignalled. It is set once at the end of CreateDynamicPages on the main thread,
        /// whether the build worked or failed, so a waiter is always released.
        /// </summary>
        public ManualResetEvent DynamicPagesCreated { get; private set; } = new ManualResetEvent(false);

        private List<IValidationRule<string>> password_Validations = new List<IValidationRule<string>>();

        private List<IValidationRule<string>> verify_password_Validations = new List<IValidationRule<string>>();

        public CustomerDataCaptureViewModel(CustomerDataCapturePage page) : base(page)
        {
            // The left offset of the first step depends on the device. An iOS device whose name
            // contains "Max" gets -12, other iOS devices get -8, both with -8 on top. Every other
            // platform gets -16 on the left and 0 on top.
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                if (DeviceInfo.Name.Contains("Max"))
                {
                    Step1Margin = new Thickness(-12, -8, 0, 0);
                }
                else
                {
                    Step1Margin = new Thickness(-8, -8, 0, 0);
                }
            }
            else
            {
                Step1Margin = new Thickness(-16, 0, 0, 0);
            }
            _page = page;
            Title = Resources.AppResources.CustomerDataCapture;
            List<jsonRecord> items = new List<jsonRecord>();
            // Reads every Realm country ordered by description, copies each into a jsonRecord with
            // its id, code and description, and publishes the list inside the Realm callback.
            Syvatec.Forms.Syvatec.RealmDB((realm) =>
            {
                foreach (Syvatec.Forms.Models.Country item in realm.All<Syvatec.Forms.Models.Country>().OrderBy(i => i.Description))
                {
                    items.Add(new jsonRecord() { id = item.Id, code = item.Code, description = item.Description });
                }
                Countries = new ObservableCollection<jsonRecord>(items);
            });
            // Starts false, so the signature check fails until something sets it to true.
            SignatureNotBlank = new ValidatableObject<bool>()
            {
                Value = false
            };
        }

        public void CreateDynamicPages(Grid layout, DynamicObject data)
        {
            // error and failure are shared by all the parallel step builders. Once a builder sets
            // them, steps not yet started skip their work, and failure keeps an exception to show
            // the user.
            bool error = false;
            Exception failure = null;
            // True when existing customer data is passed in. The password step reads it through
            // HideOnUpdatingFunc.
            UpdatingData = data != null;
            List<StackLayout> summaries = new List<StackLayout>();
            List<StepItem> steps = new List<StepItem>();
            // One step per configured section, with Index equal to its position in the list. Each
            // section also gets a summary header, and a null section title becomes an empty
            // header.
            foreach (jsonSection section in Setup.enrollmentData.properties)
            {
                steps.Add(new StepItem()
                {
                    Index = steps.Count,
                    Title = section.section,
                    Section = section,
                    ViewModel = this,
                });
                CreateSummaryHeader(summaries, section.section ?? string.Empty);
            }

            // Built only when AccountActivation_EmailOrPhoneMandatory is "1"; otherwise null is
            // passed to every step builder.
            ConcurrentDictionary<string, ValidatableObject<string>> emailOrPhoneMandatory = Setup.setup["AccountActivation_EmailOrPhoneMandatory"]?.ToString() == "1" ? new ConcurrentDictionary<string, ValidatableObject<string>>() : null;

            // A missing DataSource defaults to "cliente". "contatto" or "contact" selects the
            // field names "mailaddress" and "mobilephone"; any other value selects "EmailAddress"
            // and "MobileNumber".
            string dataSource = Setup.setup["DataSource"]?.ToString() ?? "cliente";
            IsContact = dataSource == "contatto" || dataSource == "contact";

            string EMail_FieldName = IsContact ? "mailaddress" : "EmailAddress";
            string Mobile_FieldName = IsContact ? "mobilephone" : "MobileNumber";

            int _zipCode_Province = 0;
            // Steps are built concurrently and may finish in any order. Each step already carries
            // its own Index, and the shared zip code counter is passed by reference to every
            // builder.
            Parallel.ForEach(steps, (step) =>
            {
                if (!error)
                {
                    try
                    {
                        CreateStepPages(layout, step, summaries, emailOrPhoneMandatory, EMail_FieldName, Mobile_FieldName, ref _zipCode_Province);
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                        error = true;
                    }
                }
            });

            if (!error)
            {
                try
                {
                    // True only when the counter the step builders leave behind is exactly 1; a
                    // value of 0 or 2 leaves it false.
                    ZipCodeBeforeProvince = _zipCode_Province == 0b_1;
                    // Extra pages are added in a fixed order. Signature and privacy go into the
                    // last section step, then come the password step, the existing data, the join
                    // card step and the confirmation step, and last the activation step.
                    if (Setup.setup.ContainsKey("Privacy_Label"))
                    {
                        AddSignatureAndPrivacy(steps.Last());
                    }
                    if (Setup.setup["RequestPassword"]?.ToString() == "1")
                    {
                        AddRequestPassword(steps);
                    }
                    if (data != null)
                    {
                        ApplyData(REST2Enrollment(data));
                    }
                    if (Setup.setup["JoinCard_IsEnabled"]?.ToString() == "1")
                    {
                        AddJoinPage(steps, summaries);
                    }
                    AddConfirmationPage(steps, summaries);
                    // The activation page is skipped when DisableMailDoubleOptin is "1". It is
                    // also skipped when the mode is email, in any letter case, and Email is
                    // mandatory. With no Email object, Mandatory is not true, so the page is still
                    // added.
                    if (Setup.setup["DisableMailDoubleOptin"]?.ToString() != "1")
                    {
                        if (Setup.setup["AccountActivation_Mode"]?.ToString().ToLower() == "email" && Email?.Mandatory == true) { }
                        else
                            AddActivationPage(steps);
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                    error = true;
                }
            }
            // Runs on the main thread because it changes the layout's children and bindings, and
            // it reports either the finished steps or the error.
            Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
            {
                if (!error)
                {
                    Steps = steps;
                    // Every step's view sits in the page's second row; only the step on screen
                    // (Selected) is visible.
                    foreach (StepItem step in steps)
                    {
                        step.ScrollView.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(StepItem.Selected), source: step));
                        layout.Children.Add(step.ScrollView);
                    }
                    Syvatec.Forms.Syvatec.RealmDB(GetCurrentRealmCountry);
                    ShowFirstStep();
                }
                else
                {
                    // The form could not be built; the user is told why instead of an empty form.
                    Syvatec.Forms.Syvatec.DisplayAlert(failure.Message);
                }
                DynamicPagesCreated.Set();
            });
        }

        /// <summary>
        /// Appends the set password step. A No/Yes control at the top switches the new password and
        /// verify fields on or off. The password must meet the configured complexity rule, and the
        /// verify field must equal it. The two entries bind to AddIn under keys that end in the
        /// step's index.
        /// </summary>
        private void AddRequestPassword(List<StepItem> steps)
        {
            // Pagina RequestPassword
            int next_count = steps.Count;
            steps.Add(new StepItem() { Index = steps.Count, Title = Syvatec.Forms.Resources.AppResources.SetPassword, ViewModel = this, HideOnUpdatingFunc = () => UpdatingData });
            StackLayout passwordStepContent = new StackLayout()
            {
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0),
                Spacing = 8
            };
            Grid grid = new Grid() { Margin = new Thickness(16, 4, 16, 4), HeightRequest = 48, ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            Label label = new Label() { Text = Resources.AppResources.WouldYouLikeToSetANewPassword, FontSize = 16, VerticalOptions = LayoutOptions.Center, Lines = 2, AutoFit = Forms9Patch.AutoFit.Width };
            label.SetDynamicResource(Xamarin.Forms.Label.TextColorProperty, "OnSurface_Inactive");
            grid.Children.Add(label, 0, 0);
            // Three segments are listed but only two are visible, and SelectedIndex 2 is the third
            // segment, whose text is empty. So at first neither No nor Yes appears selected.
            scRequestPassword = new SfSegmentedControl()
            {
                VerticalOptions = LayoutOptions.Center,
                CornerRadius = 4,
                SegmentHeight = 32,
                SegmentWidth = 40,
                SelectedIndex = 2,
                BorderThickness = 1.5,
                Color = Color.Transparent,
                FontSize = 18,
                DisplayMode = Syncfusion.XForms.Buttons.SegmentDisplayMode.Text,
                VisibleSegmentsCount = 2,
            };
            scRequestPassword.SetDynamicResource(SfSegmentedControl.BorderColorProperty, "OnSurface_Disabled");
            scRequestPassword.SetDynamicResource(SfSegmentedControl.FontColorProperty, "OnSurface_Disabled");
            scRequestPassword.SetDynamicResource(SfSegmentedControl.SelectionTextColorProperty, "OnPrimary");
            scRequestPassword.SelectionIndicatorSettings = new Syncfusion.XForms.Buttons.SelectionIndicatorSettings();
            scRequestPassword.SelectionIndicatorSettings.SetDynamicResource(Syncfusion.XForms.Buttons.SelectionIndicatorSettings.ColorProperty, "Primary");
            grid.Children.Add(scRequestPassword, 1, 0);
            scRequestPassword.ItemsSource = new ObservableCollection<SfSegmentItem>()
            {
                new SfSegmentItem(){Text=Syvatec.Forms.Resources.AppResources.No.ToUpper()},
                new SfSegmentItem(){Text=Syvatec.Forms.Resources.AppResources.Yes.ToUpper()  },
                new SfSegmentItem(){Text=string.Empty}
            };
            passwordStepContent.Children.Add(grid);
            SfTextInputLayout input = null;
            ValidatableObject<string> validateable = (ValidatableObject<string>)Activator.CreateInstance(typeof(ValidatableObject<>).MakeGenericType(typeof(string)));
            validateable.Label = Syvatec.Forms.Resources.AppResources.NewPassword;
            validateable.StringValue = null;
            validateable.Mandatory = true;
            Password = validateable;
            // For a password step at index 3 the keys are "password_3" and "verify_password_3";
            // the binding paths below reuse them.
            string key = string.Format("password_{0}", next_count);
            AddIn.TryAdd(key, validateable);
            steps[next_count].ValidatableAddIn.Add(validateable);
            Entry entry = new Entry() { Keyboard = Keyboard.Plain, MaxLength = 50, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false, IsPassword = true };
            entry.SetDynamicResource(VisualElement.StyleProperty, "Entry_OnSurface");
            entry.Completed += _page.AddIn_Completed;
            entry.Focused += _page.AddIn_Focused;
            input = new SfTextInputLayout()
            {
                InputView = entry,
                EnablePasswordVisibilityToggle = true,
            };
            // Runs on every property change of the input, not only on IsEnabled. While the input
            // is disabled, each change clears the step's HasChanges. When ZipCodeBeforeProvince is
            // set it also resets the province count and empties the province, city and zip code
            // lists.
            input.PropertyChanged += (e, s) =>
                {
                    if (input.IsEnabled) { }
                    else
                    {
                        CurrentStep?.HasChanges = false;
                        if (ZipCodeBeforeProvince)
                        {
                            allProvinceCount = 0;
                            Provinces = new ObservableCollection<jsonRecord>();
                            Cities = new ObservableCollection<jsonRecord>();
                            ZipCodes = new ObservableCollection<jsonRecord>();
                        }
                    }
                };
            // Shares a Grid cell with the password input. The top margin of 54 on iOS and 58
            // elsewhere places it just below the 48-high field, and the complexity rule receives
            // it.
            SfLinearProgressBar progressBar = new SfLinearProgressBar()
            {
                HeightRequest = 4,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Start,
                Margin = DeviceInfo.Platform == DevicePlatform.iOS ? new Thickness(16, 48 + 6, 16, 0) : new Thickness(16, 48 + 10, 16, 0),
                AnimationDuration = 0,
                SecondaryAnimationDuration = 0,
            };
            if (validateable is ValidatableObject<string> validateText)
            {
                // The minimum length comes from PasswordComplexity_MinLength, and a missing key
                // gives "0", so 0. Each character class is required only when its key is exactly
                // "1". A non-numeric length makes Convert.ToInt32 throw, which ends in
                // CreateDynamicPages' catch and an alert.
                validateText.Validations.Add(new PasswordRule<string>(new PasswordRuleStruct()
                {
                    MinLength = Convert.ToInt32(Setup.setup["PasswordComplexity_MinLength"]?.ToString() ?? "0"),
                    DigitCharacter = Setup.setup["PasswordComplexity_Numbers"]?.ToString() == "1",
                    LowerCharacter = Setup.setup["PasswordComplexity_Lowercase"]?.ToString() == "1",
                    SpecialCharacter = Setup.setup["PasswordComplexity_SpecialChars"]?.ToString() == "1",
                    UpperCharacter = Setup.setup["PasswordComplexity_Uppercase"]?.ToString() == "1"
                }, progressBar)
                {
                    ValidationMessage = Syvatec.Forms.Resources.AppResources.PasswordDoNotMatch
                });
            }
            // This Grid becomes the input's Parent, which the selection handler below finds as g1:
            // Children[0] is the input and Children[1] is the progress bar.
            passwordStepContent.Children.Add(new Grid() { Children = { input, progressBar } });
            input.HelperText = Syvatec.Forms.Resources.AppResources.Required;
            input.SetDynamicResource(VisualElement.StyleProperty, "InputLayout_OnSurface");
            Entry verify_entry = null;
            SfTextInputLayout verify_input = null;
            ValidatableObject<string> verify_validateable = (ValidatableObject<string>)Activator.CreateInstance(typeof(ValidatableObject<>).MakeGenericType(typeof(string)));
            verify_validateable.Label = Syvatec.Forms.Resources.AppResources.VerifyPassword;
            verify_validateable.StringValue = null;
            verify_validateable.Mandatory = true;
            VerifyPassword = verify_validateable;
            string verify_key = string.Format("verify_password_{0}", next_count);
            AddIn.TryAdd(verify_key, verify_validateable);
            steps[next_count].ValidatableAddIn.Add(verify_validateable);
            Entry verify_entry1 = new Entry() { Keyboard = Keyboard.Plain, MaxLength = 50, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false, IsPassword = true };
            verify_entry = verify_entry1;
            verify_entry1.SetDynamicResource(VisualElement.StyleProperty, "Entry_OnSurface");
            verify_entry1.Completed += _page.AddIn_Completed;
            verify_entry1.Focused += _page.AddIn_Focused;
            verify_input = new SfTextInputLayout()
            {
                InputView = verify_entry,
                EnablePasswordVisibilityToggle = true,
            };
            verify_input.PropertyChanged += (e, s) =>
            {
                if (verify_input.IsEnabled) { }
                else
                {
                    CurrentStep?.HasChanges = false;
                    if (ZipCodeBeforeProvince)
                    {
                        allProvinceCount = 0;
                        Provinces = new ObservableCollection<jsonRecord>();
                        Cities = new ObservableCollection<jsonRecord>();
                        ZipCodes = new ObservableCollection<jsonRecord>();
                    }
                }
            };
            passwordStepContent.Children.Add(verify_input);
            verify_input.HelperText = Syvatec.Forms.Resources.AppResources.Required;
            verify_input.SetDynamicResource(VisualElement.StyleProperty, "InputLayout_OnSurface");
            // The verify field passes only when its value equals the password object's value.
            if (validateable is ValidatableObject<string> validateable1)
            {
                if (verify_validateable is ValidatableObject<string> verify_validateable1)
                {
                    verify_validateable1.Validations.Add(new EqualsOtherRule<string>()
                    {
                        Other = validateable1,
                        ValidationMessage = Syvatec.Forms.Resources.AppResources.PasswordDoNotMatch
                    });
                }
            }
            // Any selection marks the step as changed. Index 0 (No) completes and disables both
            // password fields, detaches the focus handler and drops both fields from the step's
            // checks. Any other index (Yes) re-enables them and puts them back.
            scRequestPassword.SelectionChanged += (e, s) =>
            {
                if (input != null && input.Parent is Grid g1)
                {
                    CurrentStep?.HasChanges = true;
                    if (scRequestPassword.SelectedIndex == 0)
                    {
                        if (g1.Children[1] is Grid errors)
                        {
                            g1.Children.Remove(errors);
                            errors.Children.Clear();
                        }
                        if (g1.Children[0] is SfTextInputLayout passwordInput)
                        {
                            // CompletePassword runs on the field before it is disabled.
                            CompletePassword(passwordInput, AddIn[key] as ValidatableObject<string>);
                            passwordInput.IsEnabled = false;
                            passwordInput.Focused -= _page.AddIn_Focused;
                        }
                        // The verify field sits in the step's own StackLayout, so the ScrollView
                        // test below never holds: it follows the password input here, and with No
                        // neither field counts in the step's checks.
                        verify_input.IsEnabled = false;
                        steps[next_count].ValidatableAddIn.Remove(validateable);
                        steps[next_count].ValidatableAddIn.Remove(verify_validateable);
                        if (verify_input != null && verify_input.Parent is ScrollView sv && sv.Parent is StackLayout sl1)
                        {
                            if (sl1.Parent is Grid grid1)
                            {
                                grid1.RowDefinitions[0].Height = -1;
                                grid1.Children.Remove(sl1);
                                this.steps[CurrentStep.Index].ScrollView = null;
                                if (grid1.Parent is StackLayout sl2 && sl2.Children[0] is StackLayout sl)
                                {
                                    if (sl.Children[1] is ScrollView sb)
                                    {
                                        sl.Children.Remove(sb);
                                        sb.IsVisible = false;
                                        sl.Children.Add(sv);
                                        Grid.SetColumn(sv, 1);
                                        sv.IsVisible = true;
                                    }
                                }
                            }
                            SetHeightProgressbar(sl1, 0, -1);
                        }
                        // Next is re-evaluated after the step's checks have changed.
                        NextEnabled = Validation;
                    }
                    else
                    {
                        if (g1.Children[1] is Grid errors)
                        {
                            errors.Children.Clear();
                        }
                        int height = 0;
                        if (g1.Children[0] is SfTextInputLayout passwordInput)
                        {
                            // The Focused handler is re-attached only when the input was disabled,
                            // which is when No removed it. This keeps it attached at most once
                            // across repeated switches.
                            if (!passwordInput.IsEnabled)
                            {
                                passwordInput.IsEnabled = true;
                                passwordInput.Focused += _page.AddIn_Focused;
                                NextEnabled = Validation;
                                // 152 is used only on the switch from disabled to enabled;
                                // otherwise height stays 0 and the row-height branch below is
                                // skipped.
                                height = 152;
                            }
                            else
                                CompletePassword(passwordInput, AddIn[key] as ValidatableObject<string>);
                        }
                        verify_input.IsEnabled = true;
                        // The Contains test keeps each field once when Yes is chosen more than
                        // once.
                        foreach (IValidatableObject field in new IValidatableObject[] { validateable, verify_validateable })
                            if (!steps[next_count].ValidatableAddIn.Contains(field)) steps[next_count].ValidatableAddIn.Add(field);
                        if (verify_input != null && verify_input.Parent is ScrollView sv && sv.Parent is StackLayout sl1)
                        {
                            if (sv.Parent is ScrollView sb)
                            {
                                sb.IsVisible = false;
                            }
                            if (height > 0 && sl1.Parent is Grid grid1)
                            {
                                grid1.RowDefinitions[0].Height = sl1.Height;
                                sl1.Children.Remove(sv);
                                sl1.Children.Insert(0, sv);
                                if (sv.Parent is StackLayout sl)
                                {
                                    this.steps[CurrentStep.Index].ScrollView = sv;
                                    if (sl.Children[1] is ScrollView sbb)
                                    {
                                        sl.Children.Remove(sbb);
                                        sbb.IsVisible = false;
                                        sl.Children.Add(sv);
                                        Grid.SetColumn(sv, 1);
                                        sv.IsVisible = true;
                                    }
                                    if (sl1.Parent is Grid parentGrid && parentGrid.Parent is StackLayout sl2)
                                    {
                                        parentGrid.RowDefinitions[0] = new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) };
                                        parentGrid.Children.Remove(sl1);
                                        sl2.Children.Add(sl1);
                                        parentGrid.IsVisible = true;
                                    }
                                }
                            }
                            SetHeightProgressbar(sl1, height);
                        }
                    }
                }
            };
            SfButton button = new SfButton() { HorizontalOptions = LayoutOptions.End, Text = Syvatec.Forms.Resources.AppResources.Next.ToUpper() };
            button.SetDynamicResource(VisualElement.StyleProperty, "CONTAINED");
            // As on the section steps, Next checks the step first (with No, the password fields
            // are not among its checks).
            button.Clicked += async (e, s) =>
            {
                if (await Validate(true))
                    NextStep();
            };
            Grid buttonLayout = new Grid() { Margin = new Thickness(16, 12), Padding = 0 };
            buttonLayout.Children.Add(button);
            passwordStepContent.Children.Add(buttonLayout);
            // An empty 72-high block at the end leaves space below the Next button when scrolling.
            passwordStepContent.Children.Add(new StackLayout() { HeightRequest = 72 });
            ScrollView scrollView = new ScrollView()
            {
                Content = passwordStepContent
            };
            // Row 1 is the page row that holds every step view.
            Grid.SetRow(scrollView, 1);
            steps.Last().ScrollView = scrollView;
            // The paths index AddIn with keys already added above. BindInputLayout receives the
            // same keys.
            Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
            {
                entry.SetBinding(Entry.TextProperty, $"AddIn[{key}].StringValue");
                BindInputLayout(input, key);
                verify_entry.SetBinding(Entry.TextProperty, $"AddIn[{verify_key}].StringValue");
                BindInputLayout(verify_input, verify_key);
            });
        }

        /// <summary>
        /// Only this class can set it; SetProperty raises the change notification.
        /// </summary>
        public bool UpdatingPassword
        {
            get => updatingPassword;
            private set => SetProperty(ref updatingPassword, value);
        }

        /// <summary>
        /// Builds and shows the closing message, tells other screens to refresh and closes the
        /// modal. SetFinishTitles produces the texts from the name, the contacts and flags for
        /// changed e-mail, phone, activation choice and signature.
        /// </summary>
        private async Task FinishDisplay()
        {
            string name = null;
            // Only the first property named "name" (in any case, e.g. "Name") is used for the
            // greeting. The name stays null when there is none.
            jsonProperty key = EnrollmentData.Keys.Where(i => string.Equals(i.name, "name", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (key != null)
                name = EnrollmentData[key].StringValue;
            string email = Email?.Value;
            string phone = Phone?.Value;
            StringBuilder stringBuilder = new StringBuilder();

            // Only the "signature" privacy key contributes text; any other key adds nothing to the
            // hash input.
            foreach (string item in PrivacyKeys)
            {
                if (item == "signature")
                    stringBuilder.Append(GetSignatureString());
            }

            bool changes = false;
            // changes is true when the hash of the signature text, with CR and LF removed, differs
            // from PrivacyHash.
            if (PrivacyHash != stringBuilder.Replace("\r", string.Empty).Replace("\n", string.Empty).ToString().GetHashCode())
                changes = true;
            // True when the mode is customchoice, in any letter case, and both the new e-mail and
            // phone are non-empty. If that fails but the signature changed, the old values are
            // tried. For example, a new phone that is empty with both old values set still gives
            // true.
            bool? both_changes = Setup.setup["AccountActivation_Mode"]?.ToString().ToLower() == "customchoice" && !string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(phone);
            if ((both_changes == false) & changes)
                both_changes = Setup.setup["AccountActivation_Mode"]?.ToString().ToLower() == "customchoice" && !string.IsNullOrEmpty(old_email) && !string.IsNullOrEmpty(old_phone);
            // The SMS check counts as aborted only when SMS activation was set false (a code not
            // entered, or Abort); an e-mail activation leaves it null.
            SetFinishTitles(name, email, phone, email != old_email, phone != old_phone, (both_changes == true) || changes, true, SMSActivation == false, out string headerText, out string finalMessageText);
            // RefreshSearch is always sent. RefreshLoyaltyCustomer with CustomerId is sent only
            // when existing data was being updated.
            Syvatec.Forms.Syvatec.InvokeOnMainThread(() => MessagingCenter.Send<object>(SyvatecService.MessageHub, "RefreshSearch"));
            if (UpdatingData)
                Syvatec.Forms.Syvatec.InvokeOnMainThread(() => MessagingCenter.Send<object, string>(SyvatecService.MessageHub, "RefreshLoyaltyCustomer", CustomerId));
            // The message may contain the literal two characters backslash and n. Text made only
            // of those shows no alert. Otherwise each one becomes a real line break, so
            // "Hi\nThanks" is shown on two lines.
            if (!string.IsNullOrEmpty(finalMessageText.Replace("\\n", string.Empty, StringComparison.CurrentCulture)))
                await Syvatec.Forms.Syvatec.DisplayAlert(headerText, finalMessageText.Replace("\\n", "\n"), null, Syvatec.Forms.Resources.AppResources.Done);
            // The modal is closed only after the alert is dismissed; the closed wizard takes no
            // scans (as Back on the first step).
            MessagingCenter.Unsubscribe<object, string>(_page.messageSubscriber, "Barcode");
            await Syvatec.Forms.Syvatec.HideModal();
        }
    }
}
