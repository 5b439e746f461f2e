/*
 * Builds the enrollment payload as JSON and sends it to the service. Depending on the call, the
 * service validates a new enrollment, appends a contact to a subscription queue or updates an
 * existing enrollment; when it refuses, its error details are shown in an alert. The file also
 * builds the signature step: a signature pad with its validation entry, an optional toggle
 * confirming the privacy text was read, and a button that opens the privacy PDF. Each time the
 * step appears, the pad's visibility is set from the setup's Privacy_Signature value and the phone
 * and email fields. REST2Enrollment maps a service record back to enrollment field names.
 * EnrollmentData, Setup.setup, SignatureObject, SignatureNotBlank and the AddIn entries keyed by
 * step index are shared across these methods.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using SignaturePad.Forms;
using Syncfusion.SfListView.XForms;
using AlreRa.Forms.Helpers;
using AlreRa.Forms.Models;
using AlreRa.Forms.Views;
using Syvatec.Forms;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services;
using Syvatec.Forms.ValidationRules;
using Syvatec.Forms.ViewModels;
using Xamarin.Forms;
using Label = Xamarin.Forms.Label;

namespace AlreRa.Forms.ViewModels
{
    public partial class CustomerDataCaptureViewModel : BaseViewModel
    {
        /// <summary>
        /// With false, keys keep the field names and empty values become null; Save's validation
        /// and Update send this form. With true, most keys are lowercased, empty text becomes an
        /// empty string, and setup-driven notification and source values are added; Save sends this
        /// form for contacts.
        /// </summary>
        public string GetJson(bool appendToSubscribedQueue = false)
        {
            var data = new JObject();

            if (!appendToSubscribedQueue)
            {
                // <> means append-to-subscribed-queue
                // ordinary enrollment

                // date, string
                foreach (var key in EnrollmentData.Keys)
                    if (key.Primitive == "date")
                    {
                        // A missing or empty date is sent as JSON null without attempting a parse.
                        if (string.IsNullOrEmpty(EnrollmentData[key]?.StringValue))
                        {
                            data.Add(key.name, null);
                        }
                        else
                        {
                            // The text must match the app's short date pattern exactly under the
                            // invariant culture. Text that fails to parse is sent as null rather
                            // than as the typed string.
                            if (DateTime.TryParseExact(EnrollmentData[key].StringValue, Syvatec.Forms.Syvatec.ShortDatePattern, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime date))
                            {
                                // The parsed DateTime goes in as a date token instead of the
                                // entered text.
                                data.Add(key.name, new JValue(date));
                            }
                            else
                            {
                                data.Add(key.name, null);
                            }
                        }
                    }
                    else if (key.List == "true")
                    {
                        var data2 = new JArray();
                        // List fields are held as one string joined by ", ". For example, "A, B"
                        // becomes ["A","B"], while "A,B" stays a single element. Empty pieces are
                        // dropped, and an empty field gives an empty array, not null.
                        if (!string.IsNullOrEmpty(EnrollmentData[key]?.StringValue))
                            foreach (var part in EnrollmentData[key].StringValue.Split(new[] { ", " },
                                         StringSplitOptions.RemoveEmptyEntries))
                                data2.Add(new JValue(part));
                        data.Add(key.name, data2);
                    }
                    else
                    {
                        // Any other field is sent as its text, or as null when empty.
                        if (!string.IsNullOrEmpty(EnrollmentData[key]?.StringValue)) data.Add(key.name, new JValue(EnrollmentData[key].StringValue));
                        else data.Add(key.name, null);
                    }

                // signature
                if (SignatureObject != null && SignatureObject.CurrentSignature != null && SignatureObject.CurrentSignature.Count() > 0) data.Add("Signature", GetSignatureString());

                // ActivationChoice
                data.Add("ActivationChoice", SMSActivation == true ? "sms" : EmailActivation == true ? "email" : null);
                // New enrollments carry a password and the favourite store; updates carry the
                // customer ID instead.
                if (!UpdatingData)
                {
                    // When RequestPassword is "1" the typed password is sent, even if null.
                    // Otherwise a random upper-case GUID string fills the field, so a new
                    // enrollment always has a Password key.
                    if (Setup.setup["RequestPassword"]?.ToString() == "1") data.Add("Password", Password?.StringValue);
                    else data.Add("Password", Guid.NewGuid().ToString().ToUpper());
                    data.Add("FavoriteStore", SyvatecService.Connection.StoreCode);
                }
                else
                {
                    // On update, the password is added only when passwords are requested and the
                    // field is non-empty, so an empty field sends no Password key.
                    if (Setup.setup["RequestPassword"]?.ToString() == "1") if (!string.IsNullOrEmpty(Password?.StringValue)) data.Add("Password", Password?.StringValue);
                    data.Add("ID", CustomerId);
                }
            }
            else
            {
                // date, string
                foreach (var key in EnrollmentData.Keys)
                    if (key.Primitive == "date")
                    {
                        // Same date rules as above, but under the lowercased field name.
                        if (string.IsNullOrEmpty(EnrollmentData[key]?.StringValue))
                        {
                            data.Add(key.name.ToLower(), null);
                        }
                        else
                        {
                            if (DateTime.TryParseExact(EnrollmentData[key].StringValue, Syvatec.Forms.Syvatec.ShortDatePattern, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime date))
                            {
                                data.Add(key.name.ToLower(), new JValue(date));
                            }
                            else
                            {
                                data.Add(key.name.ToLower(), null);
                            }
                        }
                    }
                    else if (key.List == "true")
                    {
                        var data2 = new JArray();
                        if (!string.IsNullOrEmpty(EnrollmentData[key]?.StringValue))
                            foreach (var part in EnrollmentData[key].StringValue.Split(new[] { ", " },
                                         StringSplitOptions.RemoveEmptyEntries))
                                data2.Add(new JValue(part));
                        data.Add(key.name, data2);
                    }
                    else
                    {
                        // Unlike the ordinary branch, an empty text field is sent as an empty
                        // string here.
                        if (!string.IsNullOrEmpty(EnrollmentData[key]?.StringValue)) data.Add(key.name.ToLower(), new JValue(EnrollmentData[key].StringValue));
                        else data.Add(key.name.ToLower(), new JValue(string.Empty));
                    }

                var notificationservices = new JArray();
                // The setup's NotificationService value has to be an object array. Each entry is
                // sent as its string form, and any exception raised here is turned into an alert
                // by Save's catch.
                foreach (var ser in Setup.setup["NotificationService"] as object[]) notificationservices.Add(new JValue(ser.ToString()));
                data.Add("notificationservices", notificationservices);
                data.Add("contactsourcesystemcode", Setup.setup["SourceSystem"]?.ToString());
                // The double opt-in flag is sent only when the setup holds a non-empty value for
                // it.
                if (!string.IsNullOrEmpty(Setup.setup["DisableMailDoubleOptin"]?.ToString())) data.Add("disablemaildoubleoptin", Setup.setup["DisableMailDoubleOptin"]?.ToString());
                // The current connection's store code is recorded as the point of subscription.
                data.Add("pointofsubscription", SyvatecService.Connection.StoreCode);

                // The ID key is added only in update mode, where it identifies the existing
                // record.
                if (UpdatingData) data.Add("ID", CustomerId);
            }

            // JObject.ToString writes the object as indented JSON text.
            return data.ToString();
        }

        /// <summary>
        ///     Save
        /// </summary>
        public async Task<bool> Save()
        {
            // IsBusy is raised before the short delay, so a bound busy indicator can update before
            // the service calls start.
            IsBusy = true;
            await Task.Delay(50);
            try
            {
                var isvalid = false;

                StringBuilder sb = new StringBuilder();
                string error_title = null;

                // Non-contacts are validated together with the card value; contacts are appended
                // to the subscription queue instead.
                if (!IsContact)
                {
                    var enrollment = await Services.SyvatecService.ValidateEnrollment(GetJson(), Card?.Value);
                    // For validation, an empty status means success and any status text means
                    // refusal. This is the opposite convention to the queue call below, which
                    // expects "success".
                    if (string.IsNullOrEmpty(enrollment.status))
                    {
                        // Each validatemobilenumber action (compared case-insensitively) writes
                        // its token to SMSToken, so with several such actions the last token wins.
                        if (enrollment.actions != null && enrollment.actions.Count() > 0)
                            foreach (var action in enrollment.actions)
                                if (action.type.ToLower() == "validatemobilenumber")
                                    SMSToken = action.token;

                        isvalid = true;
                    }
                    else
                    {
                        error_title = enrollment.error;
                        // Each detail becomes one line of the alert body. For example, ref "email"
                        // with info "invalid" gives "email - invalid".
                        foreach (var detail in enrollment.detail) sb.AppendLine(string.Format("{0} - {1}", detail._ref, detail.info));
                    }
                }
                else
                {
                    var append_to_subscribed_queue = await Services.SyvatecService.AppendToSubscribedQueue(GetJson(true));
                    // The queue call counts as successful only when its status is exactly
                    // "success".
                    if (append_to_subscribed_queue.status == "success")
                    {
                        if (append_to_subscribed_queue.actions != null && append_to_subscribed_queue.actions.Count() > 0)
                            foreach (var action in append_to_subscribed_queue.actions)
                                if (action.type.ToLower() == "validatemobilenumber")
                                    SMSToken = action.token;

                        isvalid = true;
                    }
                    else
                    {
                        error_title = append_to_subscribed_queue.error;
                        // Here the detail list may be absent, in which case the alert shows only
                        // the error title.
                        if (append_to_subscribed_queue.detail != null) foreach (var detail in append_to_subscribed_queue.detail) sb.AppendLine(string.Format("{0} - {1}", detail._ref, detail.info));
                    }
                }

                // On refusal, busy is cleared first so the alert is not hidden behind the busy
                // state, then the title and detail lines are shown with a Done button.
                if (!isvalid)
                {
                    IsBusy = false;
                    await Syvatec.Forms.Syvatec.DisplayAlert(error_title, sb.ToString(), null, Syvatec.Forms.Resources.AppResources.Done);
                }

                // On success IsBusy is left true, so clearing it is up to the caller.
                return isvalid;
            }
            catch (Exception exc)
            {
                // Any exception, including one raised while building the JSON, clears busy, shows
                // the message and makes the method return false.
                IsBusy = false;
                await Syvatec.Forms.Syvatec.DisplayAlert(exc.Message.ToString());
            }

            return false;
        }

        /// <summary>
        /// Sends the ordinary (non-queue) payload together with addIssueStore to UpdateEnrollment.
        /// Success follows the same empty-status rule as validation in Save.
        /// </summary>
        async Task<bool> Update()
        {
            IsBusy = true;
            await Task.Delay(50);
            try
            {
                var isvalid = false;

                StringBuilder sb = new StringBuilder();
                string error_title = null;

                var enrollment = await Services.SyvatecService.UpdateEnrollment(GetJson(), addIssueStore);
                if (string.IsNullOrEmpty(enrollment.status))
                {
                    // When the service asks for email confirmation, email activation is switched
                    // on and PrivacyHash is reset to 0.
                    if (enrollment.require_confirm_email)
                    {
                        /* Confirmation of double opt-in email address */
                        EmailActivation = true;
                        PrivacyHash = 0;
                    }

                    // SMS tokens are taken the same way as in Save; the last validatemobilenumber
                    // token wins.
                    if (enrollment.actions != null && enrollment.actions.Count() > 0)
                        foreach (var action in enrollment.actions)
                            if (action.type.ToLower() == "validatemobilenumber")
                                SMSToken = action.token;

                    isvalid = true;
                }
                else
                {
                    error_title = enrollment.error;
                    // Detail lines are formatted as "ref - info", one per line, for the alert
                    // body.
                    foreach (var detail in enrollment.detail) sb.AppendLine(string.Format("{0} - {1}", detail._ref, detail.info));
                }

                if (!isvalid)
                {
                    // As in Save, busy is cleared before the alert, and left set on success.
                    IsBusy = false;
                    await Syvatec.Forms.Syvatec.DisplayAlert(error_title, sb.ToString(), null, Syvatec.Forms.Resources.AppResources.Done);
                }

                return isvalid;
            }
            catch (Exception exc)
            {
                // Exceptions end as an alert with their message and a false result.
                IsBusy = false;
                await Syvatec.Forms.Syvatec.DisplayAlert(exc.Message.ToString());
            }

            return false;
        }

        public bool FromPdfPage { get; set; }

        /// <summary>
        /// The controls go into the first StackLayout of the step's ScrollView, which needs at
        /// least one child for the Insert at index 1. With the reading toggle, the final order is
        /// grid, privacy button, original first child, then the pad. Without the toggle, it is
        /// button, original first child, then the pad.
        /// </summary>
        private void AddSignatureAndPrivacy(StepItem step)
        {
            // Theme colours are bound as dynamic resources, so the pad follows resource changes at
            // runtime.
            SignaturePad = new MaterialSignaturePad { Margin = new Thickness(16, 0, 16, 0) };
            SignaturePad.SetDynamicResource(MaterialSignaturePad.ContainerTypeProperty, "ContainerType");
            SignaturePad.SetDynamicResource(MaterialSignaturePad.BackgroundColorProperty, "Container_OnSurface");
            SignaturePad.SetDynamicResource(MaterialSignaturePad.ErrorColorProperty, "Error");
            SignaturePad.SetDynamicResource(MaterialSignaturePad.PlaceholderColorProperty, "OnContainer_OnSurface");

            // The behaviour is attached now but bound to the pad later on the main thread by
            // BindSignaturePad.
            var captureSignatureBehavior = new CaptureSignaturePointsBehavior();
            SignaturePad.Behaviors.Add(captureSignatureBehavior);

            // When the pad reports changes or an error, the signature is marked blank and the
            // stored points are emptied. A cleared pad therefore fails the required rule until a
            // stroke is added again.
            SignaturePad.HasErrorEvent += (o, e) =>
            {
                if (SignaturePad.HasChanges || SignaturePad.HasError)
                {
                    SignatureNotBlank.Value = false;
                    OnPropertyChanged("SignatureNotBlank");
                    SignatureObject.CurrentSignature = new Point[] { };
                }
            };

            (step.ScrollView.Children.First() as StackLayout).Children.Insert(1, SignaturePad);

            // The ValidatableObject<bool> is created through reflection and starts as "false".
            // Mandatory stays off because the IsNotFalseRule added below enforces the signature
            // instead.
            var validateable = (IValidatableObject)Activator.CreateInstance(typeof(ValidatableObject<>).MakeGenericType(typeof(bool)));
            validateable.Label = Resources.AppResources.Signature;
            validateable.StringValue = "false";
            validateable.Mandatory = false;
            SignatureNotBlank = validateable as ValidatableObject<bool>;

            // The key embeds the step index, for example "signature_3" for step 3; OnAppearing and
            // UpdateSignature look it up by the same key. TryAdd leaves any existing entry with
            // that key in place.
            var key = string.Format("signature_{0}", step.Index);
            AddIn.TryAdd(key, validateable);
            step.ValidatableAddIn.Add(validateable);

            if (SignatureNotBlank is ValidatableObject<bool> signatureValidatable
                        )
            {
                // Validation fails while the value is false, which is the state whenever the pad
                // holds no strokes.
                signatureValidatable.Validations.Add(new IsNotFalseRule<bool>
                {
                    ValidationMessage = Resources.AppResources.SignatureRequired
                });
            }

            Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
            {
                // The icon is the first ClearButtonImageSource entry whose text contains that file
                // name. A missing list is replaced by an empty array, which leaves the icon source
                // null.
                SignaturePad.IconImageSource = Syvatec.Forms.Syvatec.GetImageSource((Setup.setup["ClearButtonImageSource"] as object[] ?? Array.Empty<object>()).FirstOrDefault(x => x.ToString().IndexOf("055.Menu.light.EditErase10x10.png") >= 0));
            });

            // SignatureObject holds the pad's GetImageStreamAsync delegate, so the signature image
            // is taken from the pad when it is needed.
            SignatureObject = new SignatureObject(SignaturePad.GetImageStreamAsync);
            // The pad shows and keeps the signature's points and its required state; each
            // stroke checks the step again.
            SignaturePad.SignaturePadCanvas.StrokeCompleted += OnSignatureChanged;
            // The behaviour binding runs on the main thread.
            Syvatec.Forms.Syvatec.InvokeOnMainThread(() => BindSignaturePad(captureSignatureBehavior));

            // Privacy controls are built only when the setup has Privacy_Label. The URL comes from
            // the first attachment whose ref is "privacy" in any letter case; the break keeps the
            // first match.
            if (Setup.setup.ContainsKey("Privacy_Label"))
            {
                var attachments = Setup.setup["attachments"] as DynamicObject[];
                foreach (var attachment in attachments)
                    if (attachment["ref"]?.ToString().ToLower() == "privacy")
                    {
                        PrivacyUrl = attachment["url"]?.ToString();
                        break;
                    }

                // Without a privacy URL, no toggle, PDF page or button is created.
                if (!string.IsNullOrEmpty(PrivacyUrl))
                {
                    IValidatableObject validateable_reading = null;
                    int at_position = 0;

                    // The reading confirmation appears only when its setting is "1". at_position
                    // then becomes 1, so the privacy button lands below the toggle grid.
                    if (Setup.setup["Privacy_ShowConfirmationOfReading_IsVisible"]?.ToString() == "1")
                    {
                        at_position = 1;
                        // This value is a short? that starts as "0" and is marked Mandatory; it is
                        // set to 2 further down.
                        validateable_reading = (IValidatableObject)Activator.CreateInstance(typeof(ValidatableObject<>).MakeGenericType(typeof(short?)));
                        validateable_reading.Label = Setup.setup["Privacy_ShowConfirmationOfReading_Text"]?.ToString();
                        validateable_reading.StringValue = "0";
                        validateable_reading.Mandatory = true;

                        // The key follows the same per-step pattern, for example
                        // "confirmationofreading_3".
                        key = string.Format("confirmationofreading_{0}", step.Index);
                        AddIn.TryAdd(key, validateable_reading);
                        step.ValidatableAddIn.Add(validateable_reading);

                        // The label takes the star column and the segmented control sizes itself
                        // in the Auto column.
                        var grid = new Grid { Margin = new Thickness(16, 4, 16, 4), HeightRequest = 48, ColumnSpacing = 8 };

                        grid.ColumnDefinitions.Add(new ColumnDefinition());
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                        var label = new Forms9Patch.Label { Text = validateable_reading.Label, FontSize = 16, VerticalOptions = LayoutOptions.Center, Lines = 1, AutoFit = Forms9Patch.AutoFit.Width };
                        label.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive");
                        grid.Children.Add(label, 0, 0);

                        // SelectedIndex 2 points at the third, text-less item, so the control
                        // starts with neither No nor Yes selected.
                        var segmentedControl = new Syncfusion.XForms.Buttons.SfSegmentedControl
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
                            VisibleSegmentsCount = 2
                        };
                        segmentedControl.SetDynamicResource(Syncfusion.XForms.Buttons.SfSegmentedControl.BorderColorProperty, "OnSurface_Disabled");
                        segmentedControl.SetDynamicResource(Syncfusion.XForms.Buttons.SfSegmentedControl.FontColorProperty, "OnSurface_Disabled");
                        segmentedControl.SetDynamicResource(Syncfusion.XForms.Buttons.SfSegmentedControl.SelectionTextColorProperty, "OnPrimary");
                        segmentedControl.SelectionIndicatorSettings = new Syncfusion.XForms.Buttons.SelectionIndicatorSettings();
                        segmentedControl.SelectionIndicatorSettings.SetDynamicResource(Syncfusion.XForms.Buttons.SelectionIndicatorSettings.ColorProperty, "Primary");
                        grid.Children.Add(segmentedControl, 1, 0);

                        (step.ScrollView.Children.First() as StackLayout).Children.Insert(0, grid);

                        segmentedControl.ItemsSource = new ObservableCollection<Syncfusion.XForms.Buttons.SfSegmentItem>
                        {
                            new Syncfusion.XForms.Buttons.SfSegmentItem{ Text = Syvatec.Forms.Resources.AppResources.No.ToUpper() },
                            new Syncfusion.XForms.Buttons.SfSegmentItem{ Text = Syvatec.Forms.Resources.AppResources.Yes.ToUpper() },
                            new Syncfusion.XForms.Buttons.SfSegmentItem{ Text = string.Empty }
                        };

                        // The segment index becomes the value: No is 0, Yes is 1 and the blank
                        // item is 2.
                        segmentedControl.SelectionChanged += (o, e) =>
                        {
                            int index = (int)e.NewSegmentIndex;
                            if (validateable_reading is ValidatableObject<short?> primitive)
                            {
                                primitive.Value = (short)index;
                            }
                        };

                        // Existing rules are replaced by IsToggledRule, and the value starts at 2
                        // to match the initially selected blank segment.
                        if (validateable_reading is ValidatableObject<short?> primitive)
                        {
                            primitive.Validations.Clear();
                            primitive.Validations.Add(new IsToggledRule<short?>
                            {
                                ValidationMessage = Syvatec.Forms.Resources.AppResources.IsRequired
                            });
                            primitive.Value = (short)2;
                        }

                        Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                        {
                            // The clear-selection colour is read from the application resources on
                            // the main thread.
                            segmentedControl.ClearSelectionColor = (Color)Application.Current.Resources["OnSurface_Inactive"];
                        });
                    }

                    PdfViewerPage = new PdfViewerPage
                    {
                        BindingContext = this,
                        PrivacyUrl = PrivacyUrl
                    };
                    // Agree or Cancel on the PDF page records the consent (Agree only) and
                    // closes the page.
                    PdfViewerPage.Click += (o, e) => OnConsentClosed(validateable_reading);

                    // The button shows Privacy_Label in upper case and opens the declaration
                    // through ShowRegDeclaration.
                    var button = new Syncfusion.XForms.Buttons.SfButton { Text = Setup.setup["Privacy_Label"].ToString().ToUpper(), Margin = new Thickness(16, 0, 16, 0), HorizontalOptions = LayoutOptions.Start };
                    button.SetDynamicResource(VisualElement.StyleProperty, "TEXT");
                    (step.ScrollView.Children.First() as StackLayout).Children.Insert(at_position, button);
                    button.Clicked += ShowRegDeclaration;
                }
            }

            // Visibility is worked out again on every appearance, because phone and email can
            // change on other steps.
            step.OnAppearing = async () =>
            {
                string value = Phone?.Value;
                string value2 = Email?.Value;

                // A missing or unknown setting falls to the default branch and hides the pad. With
                // "requirednomail", for example, the pad shows only while the email field is
                // empty.
                switch (Setup.setup["Privacy_Signature"]?.ToString().ToLower())
                {
                    default:
                    case "norequest":
                        SignaturePad.IsVisible = false;
                        break;

                    case "requirednomail":
                        SignaturePad.IsVisible = string.IsNullOrEmpty(value2);
                        break;

                    case "requirednophone":
                        SignaturePad.IsVisible = string.IsNullOrEmpty(value);
                        break;

                    case "requirednomailandphone":
                        SignaturePad.IsVisible = string.IsNullOrEmpty(value) && string.IsNullOrEmpty(value2);
                        break;

                    case "always":
                        SignaturePad.IsVisible = true;
                        break;
                }

                // The indexer needs the entry created by AddSignatureAndPrivacy for this step
                // index.
                string key = string.Format("signature_{0}", step.Index);
                IValidatableObject validateable = AddIn[key];

                // A visible pad has its validation entry added once. A hidden pad's entry is
                // removed and its signature cleared, so the hidden pad neither blocks the step nor
                // sends stale strokes.
                if (SignaturePad.IsVisible)
                {
                    if (!step.ValidatableAddIn.Contains(validateable))
                    {
                        step.ValidatableAddIn.Add(validateable);
                    }
                }
                else
                {
                    if (step.ValidatableAddIn.Contains(validateable))
                    {
                        step.ValidatableAddIn.Remove(validateable);
                    }

                    SignatureNotBlank.Clear();
                    OnPropertyChanged("SignatureNotBlank");
                    SignatureObject.CurrentSignature = new Point[] { };
                }

                if (SignatureObject != null && SignatureObject.CurrentSignature != null)
                {
                    // The stored points are copied to an array and written back to the canvas, so
                    // the signature reappears when the step returns. SignatureNotBlank is true
                    // only when at least one point remains.
                    var points = SignatureObject.CurrentSignature.ToArray();
                    SignaturePad.SignaturePadCanvas.Points = points;
                    SignatureObject.CurrentSignature = points;
                    SignatureNotBlank.Value = points.Count() != 0;
                    OnPropertyChanged("SignatureNotBlank");
                }
            };
        }

        /// <summary>
        /// Applies the same visibility and validation rules to the given pad. Unlike OnAppearing
        /// this switch has no default branch, so a missing or unknown setting leaves the pad's
        /// visibility unchanged. A null pad does nothing.
        /// </summary>
        public void UpdateSignature(MaterialSignaturePad signature, StepItem step)
        {
            if (signature != null)
            {
                string value = Phone?.Value;
                string value2 = Email?.Value;

                switch (Setup.setup["Privacy_Signature"]?.ToString().ToLower())
                {
                    case "norequest":
                        signature.IsVisible = false;
                        break;

                    case "requirednomail":
                        signature.IsVisible = string.IsNullOrEmpty(value2);
                        break;

                    case "requirednophone":
                        signature.IsVisible = string.IsNullOrEmpty(value);
                        break;

                    case "requirednomailandphone":
                        signature.IsVisible = string.IsNullOrEmpty(value) && string.IsNullOrEmpty(value2);
                        break;

                    case "always":
                        signature.IsVisible = true;
                        break;
                }

                string key = string.Format("signature_{0}", step.Index);
                // The same per-step key is used, so AddSignatureAndPrivacy must have run for this
                // step.
                IValidatableObject validateable = AddIn[key];
                if (signature.IsVisible)
                {
                    if (!step.ValidatableAddIn.Contains(validateable))
                    {
                        step.ValidatableAddIn.Add(validateable);
                    }
                }
                else
                {
                    if (step.ValidatableAddIn.Contains(validateable))
                    {
                        step.ValidatableAddIn.Remove(validateable);
                    }

                    // Hiding clears the blank-check value and the stored points, so the required
                    // rule is not applied to an invisible pad.
                    SignatureNotBlank.Clear();
                    OnPropertyChanged("SignatureNotBlank");
                    SignatureObject.CurrentSignature = new Point[] { };
                }

                if (SignatureObject != null && SignatureObject.CurrentSignature != null)
                {
                    // The kept points are redrawn on this pad, and the blank state is recomputed
                    // from their count.
                    var points = SignatureObject.CurrentSignature.ToArray();
                    signature.SignaturePadCanvas.Points = points;
                    SignatureObject.CurrentSignature = points;
                    SignatureNotBlank.Value = points.Count() != 0;
                    OnPropertyChanged("SignatureNotBlank");
                }
            }
        }

        /// <summary>
        /// Converts a service record with lowercase keys into an object keyed by enrollment field
        /// names. A null record gives null.
        /// </summary>
        public DynamicObject REST2Enrollment(DynamicObject data)
        {
            if (data == null)
                return null;
            var enrollment = new DynamicObject();

            if (data.ContainsKey("loyaltycards") && Card != null)
            {
                // Only the first loyalty card's code goes into Card.Description; an empty card
                // array leaves the description null.
                var card = (data["loyaltycards"] as DynamicObject[]).FirstOrDefault();
                Card.Description = card?.Items["code"]?.ToString();
            }

            // The signature is copied as is, and id is stored under "ID", the key used by update
            // payloads.
            if (data.ContainsKey("signature")) enrollment.Add("signature", data["signature"]);
            if (data.ContainsKey("id")) enrollment.Add("ID", data["id"]);
            foreach (var key in EnrollmentData.Keys)
            {
                // Field names are lowercased and dots become underscores; for example,
                // "Address.City" is looked up as "address_city".
                var keyLower = key.name.ToLower().Replace('.', '_');
                if (data.ContainsKey(keyLower))
                    if (key.items != null && key.items.Length > 0)
                    {
                        // Fields with fixed items are copied only when the value matches one of
                        // the items. Unknown (or empty) values are dropped.
                        var item = key.items.Where(it => it.value.ToString() == data[keyLower]?.ToString()).FirstOrDefault();
                        // The stored value is the item's own value, not the raw value from the
                        // record.
                        if (item != null)
                            enrollment.Add(key.name, item.value);
                    }
                    else if (key.List == "true")
                    {
                        // Only array values are mapped; a non-array value for a list field is
                        // skipped. An element whose code has no match in the table becomes null in
                        // the resulting array.
                        if (data[keyLower] is object[] arr)
                        {
                            var Type = key.Type;
                            // A list type name has a one-character prefix that is removed to find
                            // the setup table. Each array element is mapped through code_1 to
                            // description_1, and the list stays an array (as ShowEnrollmentData reads it).
                            var list = arr.Select(a => (Setup.setup[Type.Substring(1)] as DynamicObject[]).Where(x => x["code_1"]?.ToString() == a?.ToString()).Select(x => x["description_1"]?.ToString()).FirstOrDefault()).ToArray<object>();
                            enrollment.Add(key.name, list);
                        }
                    }
                    else
                    {
                        // Fields without fixed items or list type are copied unchanged.
                        enrollment.Add(key.name, data[keyLower]);
                    }
                else
                {
                    // When the plain key is absent, a "_code" suffix is tried; for example,
                    // "gender" falls back to "gender_code", and that value is copied unchanged.
                    keyLower = string.Concat(keyLower, "_code");
                    if (data.ContainsKey(keyLower))
                        enrollment.Add(key.name, data[keyLower]);
                }
            }

            return enrollment;
        }

        /// <summary>
        /// Setting the binding context to null detaches the page from this view model.
        /// </summary>
        private void ClearPageBindingContext()
        {
            _page.BindingContext = null;
        }
    }
}
