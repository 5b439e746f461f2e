/*
 * Resets the customer capture view model and fills it either for a new enrollment or from an
 * existing record. It also picks the finish-page title and message from setup texts, and builds
 * the final confirmation step. Clear resets flags, steps, fields, the signature and the store
 * country, and only then hands a supplied record to ApplyData. ApplyData loads the signature, the
 * privacy hash, the previous email and phone, and the address. SetFinishTitles chooses a text by
 * activation mode, by whether contacts exist or changed, and by the activated and aborted flags,
 * using four helpers. AddConfirmationPage appends a step whose button either moves on to
 * activation or validates, then saves or updates. UpdatingData, show_activation and Saving are
 * shared across these paths.
 */
using Realms;
using Syncfusion.XForms.Backdrop;
using Syncfusion.XForms.Buttons;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using Syvatec.Forms;
using Syvatec.Forms.Models;
using Syvatec.Forms.ValidationRules;
using AlreRa.Forms.Helpers;
using AlreRa.Forms.Models;
using AlreRa.Forms.Services;
using AlreRa.Forms.Views;
using Syvatec.Forms.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Page = Xamarin.Forms.Page;
using System.Threading.Tasks;

namespace AlreRa.Forms.ViewModels
{
    public partial class CustomerDataCaptureViewModel : Syvatec.Forms.ViewModels.BaseViewModel
    {
        /// <summary>
        /// Reads and writes the updatingPasswordEnabled backing field and is set only by Clear. It
        /// is true for a new record, and for an edited record whose stored password is null or
        /// empty.
        /// </summary>
        public bool UpdatingPasswordVisible
        {
            get => updatingPasswordEnabled;
            private set => SetProperty(ref updatingPasswordEnabled, value);
        }
        /// <summary>
        /// True while an existing record is being edited. Clear sets it from whether a record was
        /// passed in. The step height, the finish texts and the confirmation button all branch on
        /// it.
        /// </summary>
        public bool UpdatingData
        {
            get => updatingData;
            private set => SetProperty(ref updatingData, value);
        }

        /// <summary>
        /// Prepares the form for the next customer. With null data it sets up a new enrollment.
        /// With a record it sets up an update: the record's values are applied after every field is
        /// reset, and the segmented control is set on the main thread at the end.
        /// </summary>
        public void Clear(DynamicObject data = null)
        {
            // Changes a UI control, so it runs on the main thread. The index comes from whatever
            // UpdatingPasswordVisible holds when the action runs, which may be before it is
            // recomputed below.
            Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
            {
                if (this.scRequestPassword is SfSegmentedControl scSCRequestPassword)
                {
                    scSCRequestPassword.SelectedIndex = UpdatingPasswordVisible ? 0 : 1;
                }
            });

            // Resets the per-customer flags and identifiers, so nothing carries over from the
            // previous customer when no record is given.
            Loading = true;
            FromPdfPage = false;
            HasPageConsensiAppeared = false;
            HideRequestPassword = true;
            addIssueStore = false;
            old_password = null;
            CustomerId = null;

            // A supplied record switches to edit mode. Its stored password is kept in
            // old_password, which decides below whether the password request stays visible.
            if (data != null)
            {
                addIssueStore = true;
                old_password = data["password"]?.ToString();
                HideRequestPassword = false;
            }
            // Worked example: a record with password "abc" gives UpdatingData true,
            // UpdatingPassword true and UpdatingPasswordVisible false. A record without a
            // password, or no record at all, gives UpdatingPasswordVisible true.
            UpdatingData = data != null;
            UpdatingPassword = !(string.IsNullOrEmpty(old_password));
            UpdatingPasswordVisible = !UpdatingData || !UpdatingPassword;

            if (scRequestPassword != null) scRequestPassword.SelectedIndex = UpdatingPasswordVisible ? 1 : 0;

            // Every step clears its own content before the step list height and the enabled range
            // are recomputed.
            foreach (var step in Steps) step.Clear();

            // Raises the change notification so bindings on StepsSkip1 are refreshed for the new
            // mode.
            OnPropertyChanged(nameof(StepsSkip1));

            // Each step row takes 56 units plus 8 extra. With 5 steps for a new record: (5-1)*56+8
            // = 232. When updating, only steps not marked HideOnUpdating count, so with 2 of 5
            // hidden: (3-1)*56+8 = 120.
            if (!UpdatingData) StepHeight = (Steps.Count - 1) * 56 + 8;
            else StepHeight = (Steps.Count(s => !s.HideOnUpdating) - 1) * 56 + 8;
            // -1 means no step is enabled yet, and CurrentStep is also reset so navigation starts
            // over.
            LastEnabledStep = -1;


            CurrentStep = null;

            Card?.Clear();
            Password?.Clear();
            VerifyPassword?.Clear();

            // Fields whose type is "tkyesno" (compared case-insensitively) are set to the string
            // "2" rather than cleared. Every other enrollment field is cleared.
            foreach (var jsonProperty in EnrollmentData)
            {
                if (jsonProperty.Key.Type.ToLower() == "tkyesno")
                {
                    jsonProperty.Value.StringValue = "2";
                }
                else
                {
                    jsonProperty.Value.Clear();
                }
            }

            // The pad is there only when the setup has a privacy step (the ctor always makes
            // SignatureNotBlank); the pad and the stored points are reset together.
            if (SignaturePad != null)
            {
                SignatureNotBlank.Clear();
                SignaturePad.Clear();
                SignatureObject.CurrentSignature = new Point[] { };
            }
            // The store's country (and its provinces) comes back for the next customer.
            Syvatec.Forms.Syvatec.RealmDB(GetCurrentRealmCountry);
            // Record data is applied only after every field has been cleared, so the loaded values
            // are not wiped afterwards.
            if (data != null) ApplyData(REST2Enrollment(data));


            // The final selection is index 0 when the password request is visible and 1 otherwise.
            // SignatureObject is announced as changed in both cases, so bound views re-read the
            // signature after the reset or load.
            Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
            {
                if (this.scRequestPassword != null)
                {
                    if (UpdatingPasswordVisible)
                    {
                        this.scRequestPassword.SelectedIndex = 0;
                        OnPropertyChanged(nameof(SignatureObject));
                    }
                    else
                    {
                        this.scRequestPassword.SelectedIndex = 1;
                        OnPropertyChanged(nameof(SignatureObject));
                    }
                }

            });
        }
        /// <summary>
        /// Copies a record's values into the form and records reference values (privacy hash, old
        /// email and phone). A missing id becomes an empty CustomerId.
        /// </summary>
        public void ApplyData(DynamicObject data)
        {
            CustomerId = (data["id"])?.ToString() ?? string.Empty;


            // The signature counts only when the record has a "signature" key and setup
            // Privacy_Signature is not "norequest" (case-insensitive). It is then added to
            // PrivacyKeys, so it takes part in the privacy hash. Otherwise the key is removed from
            // PrivacyKeys if present.
            if (data.ContainsKey("signature") && (AlreRa.Setup.setup["Privacy_Signature"])?.ToString().ToLower() != "norequest")
            {
                PrivacyKeys.Add("signature");
                string tempSignature = (data["signature"])?.ToString();
                // An empty stored signature leaves CurrentSignature unchanged. JSON that cannot be
                // parsed, or that parses to null, yields an empty point array instead of an
                // exception.
                if (!string.IsNullOrEmpty(tempSignature))
                {
                    try
                    {
                        var points = JsonConvert.DeserializeObject<Point[]>(tempSignature);
                        if (points == null) SignatureObject.CurrentSignature = new Point[] { };
                        else SignatureObject.CurrentSignature = points;
                    }
                    catch
                    {
                        SignatureObject.CurrentSignature = new Point[] { };
                    }
                }
            }
            else if (PrivacyKeys.Contains("signature")) PrivacyKeys.Remove("signature");

            // Assigns the property to itself on the main thread, so its setter runs there with the
            // points loaded above.
            Syvatec.Forms.Syvatec.InvokeOnMainThread(() => SignatureObject.CurrentSignature = SignatureObject.CurrentSignature);

            // Joins the record values of PrivacyKeys in list order, with a missing or null value
            // adding nothing. CR and LF are then removed and string.GetHashCode is taken. Example:
            // keys [consent, signature] with "yes" and "[]" hash the string "yes[]". A value that
            // differs only by line breaks gives the same hash.
            StringBuilder sb = new StringBuilder();
            foreach (string key in PrivacyKeys) sb.Append(data[key]?.ToString() ?? string.Empty);
            PrivacyHash = sb.Replace("\r", string.Empty).Replace("\n", string.Empty).ToString().GetHashCode();

            // Falls back to the "mailaddress" and "mobilephone" keys only when the first key
            // yields null. An empty string is kept as it is.
            old_email = (data["EmailAddress"])?.ToString() ?? (data["mailaddress"])?.ToString();
            old_phone = (data["MobileNumber"])?.ToString() ?? (data["mobilephone"])?.ToString();

            // The form shows the record's values; the address codes are looked up in the offline
            // tables, which also fill the province, city and zip code choices.
            ShowEnrollmentData(data);
            // The address is handled only when the record has an Address.Country key; a null
            // country falls back to the store's country. The offline lookup runs first in the
            // Realm context, and its result is then applied to the UI on the main thread.
            if (data.ContainsKey("Address.Country"))
            {
                AddressSelection address = new AddressSelection
                {
                    CountryCode = (data["Address.Country"])?.ToString() ?? Syvatec.Forms.Services.SyvatecService.Connection.StoreCountry,
                    ProvinceCode = (data["Address.StateProvince"])?.ToString(),
                    City = (data["Address.City"])?.ToString(),
                    ZipCode = (data["Address.ZipCode"])?.ToString()
                };
                Syvatec.Forms.Syvatec.RealmDB(realmdb => ResolveAddress(realmdb, address));
                Syvatec.Forms.Syvatec.InvokeOnMainThread(() => ApplyAddress(address));
            }
        }

        /// <summary>
        /// Returns the finish-page title and body. Bodies are setup format strings with {0} name,
        /// {1} email and {2} phone. An unknown or missing activation mode leaves the default title
        /// and an empty body.
        /// </summary>
        private void SetFinishTitles(  string name, string email, string phone, bool email_is_changed, bool phone_is_changed,  bool confirm_changes , bool activated, bool aborted_validation, out string title, out string body )
        {
            title = AlreRa.Setup.setup["FinishPage_Title_Text"].ToString();

            body = "";
            // For a new record with double opt-in active (DisableMailDoubleOptin not exactly "1"),
            // the activation mode chooses the helper. "customchoice" uses the email helper only
            // when EmailActivation is true and falls back to SMS otherwise.
            if (!UpdatingData)
            {
                if (AlreRa.Setup.setup["DisableMailDoubleOptin"]?.ToString() != "1")
                {

                    switch (AlreRa.Setup.setup["AccountActivation_Mode"]?.ToString().ToLower())
                    {
                        case "email":
                            EmailAccountActivation(name, email, phone, activated, aborted_validation, out title, out body);
                            break;
                        case "sms":
                            SMSAccountActivation(name, email, phone, activated, aborted_validation, out title, out body);
                            break;
                        case "customchoice":
                            if (EmailActivation == true) EmailAccountActivation(name, email, phone, activated, aborted_validation, out title, out body);
                            else SMSAccountActivation(name, email, phone, activated, aborted_validation, out title, out body);
                            break;

                        default:
                            break;
                    }
                }

                else
                {
                    title = AlreRa.Setup.setup["FinishPage_Title_Text"].ToString();
                    body = AlreRa.Setup.setup["FinishPage_SubTitleNoMail_Text"].ToString();
                }
            }
            else
            {
                // When editing with confirm_changes, the change-confirmation helpers are used. The
                // email helper gets the phone change flag and the SMS helper gets the email change
                // flag, because each treats its own channel as the primary one.
                if (confirm_changes)
                {
                    switch (AlreRa.Setup.setup["AccountActivation_Mode"]?.ToString().ToLower())
                    {
                        case "email":
                            EmailConfirmChanges(name, email, phone, phone_is_changed, activated, aborted_validation, out title, out body);
                            break;
                        case "sms":
                            SMSConfirmChanges(name, email, phone, email_is_changed, activated, aborted_validation, out title, out body);
                            break;
                        case "customchoice":
                            if (EmailActivation == true) EmailConfirmChanges(name, email, phone, phone_is_changed, activated, aborted_validation, out title, out body);
                            else SMSConfirmChanges(name, email, phone, email_is_changed, activated, aborted_validation, out title, out body);
                            break;
                        default:
                            break;
                    }
                }
                else
                {

                title = AlreRa.Setup.setup["FinishPage_Title_Text"].ToString();

                // Without confirmation, the text depends on which contacts changed. Example: email
                // and phone both changed and validation aborted gives the Warning title and the
                // AbortedSMSCode text. The same changes with activated true give the
                // Email_NoSMS_SMSCode text.
                if (email_is_changed)
                {
                    if (phone_is_changed)
                    {
                        // Email + SMS
                            if (aborted_validation)
                            {
                                title = Syvatec.Forms.Resources.AppResources.Warning;
                                body = string.Format(AlreRa.Setup.setup["RequireInfo_Validate_FinishPage_SubTitle_Email_AbortedSMSCode_Text"].ToString(), name, email, phone);
                            }
                            else if (activated)
                            {
                                body = string.Format(AlreRa.Setup.setup["RequireInfo_Validate_FinishPage_SubTitle_Email_NoSMS_SMSCode_Text"].ToString(), name, email, phone);
                            }
                            else
                            {
                                body = string.Format(AlreRa.Setup.setup["RequireInfo_Validate_FinishPage_SubTitle_Email_SMSLink_Text"].ToString(), name, email, phone);
                            }
                        }
                    else
                    {
                        // Email + NOSMS 
                            body = string.Format(AlreRa.Setup.setup["RequireInfo_Validate_FinishPage_SubTitle_Email_NoSMS_SMSCode_Text"].ToString(), name, email, phone);
                    }
                }
                else
                {
                    if (phone_is_changed)
                    {
                            // NoEmail + SMS
                            if (aborted_validation)
                            {
                                title = Syvatec.Forms.Resources.AppResources.Warning;
                                body = string.Format(AlreRa.Setup.setup["RequireInfo_Validate_FinishPage_SubTitle_NoEmail_AbortedSMSCode_Text"].ToString(), name, email, phone);
                            }
                            else if (activated)
                            {
                                body = string.Format(AlreRa.Setup.setup["RequireInfo_Validate_FinishPage_SubTitle_NoEmail_NoSMS_SMSCode_Text"].ToString(), name, email, phone);
                            }
                            else
                            {
                                body = string.Format(AlreRa.Setup.setup["RequireInfo_Validate_FinishPage_SubTitle_NoEmail_NoSMS_SMSCode_Text"].ToString(), name, email, phone);
                            }
                        }
                    else
                    {
                        // NoEmail + NOSMS
                            body = string.Format(AlreRa.Setup.setup["RequireInfo_Validate_FinishPage_SubTitle_NoEmail_NoSMS_SMSCode_Text"].ToString(), name, email, phone);
                    }
                }
            }
            }
        }
        /// <summary>
        /// Picks texts with the phone as the primary channel. With a phone, email_is_changed and
        /// the aborted or activated flags choose the text, and an aborted validation also switches
        /// the title to Warning. Without a phone, only the presence of an email matters.
        /// </summary>
        private void SMSConfirmChanges( string name, string email, string phone, bool email_is_changed, bool activated, bool aborted_validation, out string title, out string body)
        {
            title = AlreRa.Setup.setup["FinishPage_Title_Text"].ToString();

            if (!string.IsNullOrEmpty(phone))
            {
                if (email_is_changed)
                {
                    // SMS + Email
                    if (aborted_validation)
                    {
                        title = Syvatec.Forms.Resources.AppResources.Warning;
                        body = string.Format(AlreRa.Setup.setup["RequireInfo_ConfirmChanges_FinishPage_SubTitle_SMSCode_Email_AbortedSMSCode_Text"].ToString(), name, email, phone);
                    }
                    else if (activated)
                    {
                        body = string.Format(AlreRa.Setup.setup["RequireInfo_ConfirmChanges_FinishPage_SubTitle_SMSCode_Email_Text"].ToString(), name, email, phone);
                    }
                    else
                    {
                        body = string.Format(AlreRa.Setup.setup["RequireInfo_ConfirmChanges_FinishPage_SubTitle_SMSLink_Email_Text"].ToString(), name, email, phone);
                    }
                }
                else
                {
                    // SMS + NOEmail
                    if (aborted_validation)
                    {
                        title = Syvatec.Forms.Resources.AppResources.Warning;
                        body = string.Format(AlreRa.Setup.setup["RequireInfo_ConfirmChanges_FinishPage_SubTitle_SMSCode_NoEmail_AbortedSMSCode_Text"].ToString(), name, email, phone);
                    }
                    else if (activated)
                    {
                        body = string.Format(AlreRa.Setup.setup["RequireInfo_ConfirmChanges_FinishPage_SubTitle_SMSCode_NoEmail_Text"].ToString(), name, email, phone);
                    }
                    else
                    {
                        body = string.Format(AlreRa.Setup.setup["RequireInfo_ConfirmChanges_FinishPage_SubTitle_SMSLink_NoEmail_Text"].ToString(), name, email, phone);
                    }
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(email))
                {
                    // NOSMS + Email
                    body = string.Format(AlreRa.Setup.setup["RequireInfo_ConfirmChanges_FinishPage_SubTitle_Email_NoSMS_SMSCode_Text"].ToString(), name, email, phone);
                }
                else
                {
                    //NOSMS + NOEmail
                    body = string.Format(AlreRa.Setup.setup["RequireInfo_ConfirmChanges_FinishPage_SubTitle_SMSCode_NoEmail_Text"].ToString(), name, email, phone);
                }
            }
        }
        /// <summary>
        /// Picks texts with the email as the primary channel. With an email, phone_is_changed and
        /// the flags choose the text, and the title stays the default even when validation was
        /// aborted. Without an email, a present phone follows the SMS texts, including the Warning
        /// title on abort.
        /// </summary>
        private void EmailConfirmChanges(string name, string email, string phone, bool phone_is_changed, bool activated, bool aborted_validation, out string title, out string body)
        {
            title = AlreRa.Setup.setup["FinishPage_Title_Text"].ToString();

            if (!string.IsNullOrEmpty(email))
            {
                if (phone_is_changed)
                {
                    // Email + SMS
                        if (aborted_validation)
                        {
                            body = string.Format(AlreRa.Setup.setup["RequireInfo_ConfirmChanges_FinishPage_SubTitle_Email_SMSLink_Text"].ToString(), name, email, phone);
                        }
                        else if (activated)
                        {
                            body = string.Format(AlreRa.Setup.setup["RequireInfo_ConfirmChanges_FinishPage_SubTitle_Email_NoSMS_SMSCode_Text"].ToString(), name, email, phone);
                        }
                        else
                        {
                            body = string.Format(AlreRa.Setup.setup["RequireInfo_ConfirmChanges_FinishPage_SubTitle_Email_SMSLink_Text"].ToString(), name, email, phone);
                        }
                }
                else
                {
                    // Email + NOSMS
                        body = string.Format(AlreRa.Setup.setup["RequireInfo_ConfirmChanges_FinishPage_SubTitle_Email_NoSMS_SMSCode_Text"].ToString(), name, email, phone);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(phone))
                {
                    // NOEmail + SMS
                    if (aborted_validation)
                    {
                        title = Syvatec.Forms.Resources.AppResources.Warning;
                        body = string.Format(AlreRa.Setup.setup["RequireInfo_ConfirmChanges_FinishPage_SubTitle_SMSCode_NoEmail_AbortedSMSCode_Text"].ToString(), name, email, phone);
                    }
                    else if (activated)
                    {
                        body = string.Format(AlreRa.Setup.setup["RequireInfo_ConfirmChanges_FinishPage_SubTitle_SMSCode_NoEmail_Text"].ToString(), name, email, phone);
                    }
                    else
                    {
                        body = string.Format(AlreRa.Setup.setup["RequireInfo_ConfirmChanges_FinishPage_SubTitle_SMSLink_NoEmail_Text"].ToString(), name, email, phone);
                    }
                }
                else
                {
                    // NOEmail + NOSMS
                    body = string.Format(AlreRa.Setup.setup["RequireInfo_ConfirmChanges_FinishPage_SubTitle_SMSCode_NoEmail_Text"].ToString(), name, email, phone);
                }
            }
        }
        /// <summary>
        /// Picks new-account texts from whether a phone and an email are present, not from change
        /// flags. With a phone, an aborted validation sets the Warning title; otherwise activated
        /// chooses between the code and link texts.
        /// </summary>
        private void SMSAccountActivation(string name, string email, string phone, bool activated, bool aborted_validation, out string title, out string body)
        {
            title = AlreRa.Setup.setup["FinishPage_Title_Text"].ToString();

            if (!string.IsNullOrEmpty(phone))
            {
                if (!string.IsNullOrEmpty(email))
                {
                    // SMS + Email
                        if (aborted_validation)
                        {
                            title = Syvatec.Forms.Resources.AppResources.Warning;
                            body = string.Format(AlreRa.Setup.setup["AccountActivation_FinishPage_SubTitle_SMSCode_Email_AbortedSMSCode_Text"].ToString(), name, email, phone);
                        }
                        else if (activated)
                        {
                            body = string.Format(AlreRa.Setup.setup["AccountActivation_FinishPage_SubTitle_SMSCode_Email_Text"].ToString(), name, email, phone);
                        }
                        else
                        {
                            body = string.Format(AlreRa.Setup.setup["AccountActivation_FinishPage_SubTitle_SMSLink_Email_Text"].ToString(), name, email, phone);
                        }
                    }
                else
                {
                    //SMS + NOEmail
                        if (aborted_validation)
                        {
                            title = Syvatec.Forms.Resources.AppResources.Warning;
                            body = string.Format(AlreRa.Setup.setup["AccountActivation_FinishPage_SubTitle_SMSCode_NoEmail_AbortedSMSCode_Text"].ToString(), name, email, phone);
                        }
                        else if (activated)
                        {
                            body = string.Format(AlreRa.Setup.setup["AccountActivation_FinishPage_SubTitle_SMSCode_NoEmail_Text"].ToString(), name, email, phone);
                        }
                        else
                        {
                            body = string.Format(AlreRa.Setup.setup["AccountActivation_FinishPage_SubTitle_SMSLink_NoEmail_Text"].ToString(), name, email, phone);
                        }
                    }
                }
            else
            {
                if (!string.IsNullOrEmpty(email))
                {
                    // NOSMS + Email
                    body = string.Format(AlreRa.Setup.setup["AccountActivation_FinishPage_SubTitle_Email_NoSMS_SMSCode_Text"].ToString(), name, email, phone);
                }
                else
                {
                    // NOSMS + NOEmail
                    body = string.Format(AlreRa.Setup.setup["AccountActivation_FinishPage_SubTitle_SMSCode_NoEmail_Text"].ToString(), name, email, phone);
                }
            }
        }
        /// <summary>
        /// Same selection as the SMS variant, but with the email first. When both contacts exist
        /// and validation was aborted, the Email_SMSLink text is used with the default title. The
        /// Warning title appears only in the no-email branch.
        /// </summary>
        private void EmailAccountActivation(string name, string email, string phone, bool activated, bool aborted_validation, out string title, out string body)
        {
            title = AlreRa.Setup.setup["FinishPage_Title_Text"].ToString();

            if (!string.IsNullOrEmpty(email))
            {
                if (!string.IsNullOrEmpty(phone))
                {
                    // Email + SMS
                        if (aborted_validation)
                        {
                            body = string.Format(AlreRa.Setup.setup["AccountActivation_FinishPage_SubTitle_Email_SMSLink_Text"].ToString(), name, email, phone);
                        }
                        else if (activated)
                        {
                            body = string.Format(AlreRa.Setup.setup["AccountActivation_FinishPage_SubTitle_Email_NoSMS_SMSCode_Text"].ToString(), name, email, phone);
                        }
                        else
                        {
                            body = string.Format(AlreRa.Setup.setup["AccountActivation_FinishPage_SubTitle_Email_SMSLink_Text"].ToString(), name, email, phone);
                        }
                }
                else
                {
                    // Email + NOSMS
                        body = string.Format(AlreRa.Setup.setup["AccountActivation_FinishPage_SubTitle_Email_NoSMS_SMSCode_Text"].ToString(), name, email, phone);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(phone))
                {
                    //NOEmail + SMS
                        if (aborted_validation)
                        {
                            title = Syvatec.Forms.Resources.AppResources.Warning;
                            body = string.Format(AlreRa.Setup.setup["AccountActivation_FinishPage_SubTitle_SMSCode_NoEmail_AbortedSMSCode_Text"].ToString(), name, email, phone);
                        }
                        else if (activated)
                        {
                            body = string.Format(AlreRa.Setup.setup["AccountActivation_FinishPage_SubTitle_SMSCode_NoEmail_Text"].ToString(), name, email, phone);
                        }
                        else
                        {
                            body = string.Format(AlreRa.Setup.setup["AccountActivation_FinishPage_SubTitle_SMSLink_NoEmail_Text"].ToString(), name, email, phone);
                        }
                }
                else
                {
                    // NOEmail + NOSMS
                    body = string.Format(AlreRa.Setup.setup["AccountActivation_FinishPage_SubTitle_SMSCode_NoEmail_Text"].ToString(), name, email, phone);
                }
            }
        }

        /// <summary>
        /// Starts a summary section. It builds a 48-unit header with the title label and a 1-unit
        /// line at the bottom, wraps the header in a new StackLayout, and appends that layout to
        /// summaries. Colors come from dynamic resources, so they follow theme changes.
        /// </summary>
        private static void CreateSummaryHeader(List<StackLayout> summaries, string title)
        {
            var summaryHeader = new Grid
            {
                HeightRequest = 48,
                Margin = 0
            };

            var summaryGroup = new Label { Text = title, VerticalOptions = LayoutOptions.EndAndExpand, Margin = new Thickness(0, 0, 0, 12), FontSize = 16 };
            summaryGroup.SetDynamicResource(Label.TextColorProperty, "OnSurface_Active");

            summaryHeader.Children.Add(summaryGroup);

            var summaryBreaker = new BoxView { HeightRequest = 1, VerticalOptions = LayoutOptions.End };
            summaryBreaker.SetDynamicResource(BoxView.ColorProperty, "OnSurface_Inactive");

            summaryHeader.Children.Add(summaryBreaker);


            var summaryContent = new StackLayout();
            summaryContent.Children.Add(summaryHeader);


            summaries.Add(summaryContent);
        }

        /// <summary>
        /// Appends the confirmation step. Its Index is the step count before adding, so it equals
        /// its position in steps. Its page shows an intro text, the given summaries in order, the
        /// action button and a 72-unit bottom spacer, all inside a scroll view placed in grid row
        /// 1.
        /// </summary>
        void AddConfirmationPage(List<StepItem> steps, List<StackLayout> summaries)
        {
            // Confirmation Page
            var stepsCount = steps.Count;
            var finishStep = new StepItem { Index = stepsCount, Title = Syvatec.Forms.Resources.AppResources.Confirmation, ViewModel = this };
            steps.Add(finishStep);

            var finishStepContent = new StackLayout
            {
                Margin = new Thickness(16, 0, 16, 0),
                Padding = new Thickness(0),
                Spacing = 8
            };

            var finishText = new Label { FontSize = 14, MaxLines = 4, LineBreakMode = LineBreakMode.TailTruncation };
            finishText.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive");
            finishStepContent.Children.Add(finishText);

            foreach (var item in summaries)
            {
                finishStepContent.Children.Add(item);
            }


            var goButton = new SfButton { HorizontalOptions = LayoutOptions.End };
            goButton.SetDynamicResource(VisualElement.StyleProperty, "CONTAINED");

            var goButtonStack = new Grid
            {
                Margin = new Thickness(16, 12, 16, 12),
                Padding = 0,
                Children = { goButton }
            };

            finishStepContent.Children.Add(goButtonStack);
            finishStepContent.Children.Add(new StackLayout { HeightRequest = 72 });

            var scrollFinishViewer = new ScrollView { Content = finishStepContent };
            Grid.SetRow(scrollFinishViewer, 1);

            // Finish page
            finishStep.ScrollView = scrollFinishViewer;
            // Recomputed each time the step appears, because the email and mode may have changed.
            // Example: a new record with opt-in active and mode "sms" gives true and a "NEXT"
            // button. Mode "email" with an email entered gives false and "SAVE".
            finishStep.OnAppearing = async () =>
            {
                show_activation = !UpdatingData &&
                                  AlreRa.Setup.setup["DisableMailDoubleOptin"]?.ToString() != "1" &&
                                  (AlreRa.Setup.setup["AccountActivation_Mode"].ToString().ToLower() != "email" ||
                                  string.IsNullOrEmpty(Email.Value));

                goButton.Text = show_activation ? Syvatec.Forms.Resources.AppResources.Next.ToUpper() : Syvatec.Forms.Resources.AppResources.Save.ToUpper();

                // Uses the no-mail intro when there is no email or double opt-in is disabled.
                // Literal "\n" sequences in the setup text become real line breaks.
                if (string.IsNullOrEmpty(Email?.Value) || AlreRa.Setup.setup["DisableMailDoubleOptin"]?.ToString() == "1") finishText.Text = AlreRa.Setup.setup["ConfirmPage_TitleNoMail_Text"].ToString().Replace("\\n", "\n");
                else finishText.Text = AlreRa.Setup.setup["ConfirmPage_Title_Text"].ToString().Replace("\\n", "\n");
            };

            // Saving blocks a second tap while an earlier one is still awaiting. When activation
            // follows, the button only advances; otherwise it validates and stores the record.
            goButton.Clicked += async (s, e) =>
            {
                if( Saving  )
                {
                    return;
                }

                Saving = true;
                
                if (show_activation) NextStep();
                else
                {
                    // Sets IsBusy and yields for 50 ms before validation starts.
                    IsBusy = true;
                    await Task.Delay(50);

                    // A new record is saved and the finish display is shown on success. An updated
                    // record whose update returned an SMSToken has steps 0 through the current one
                    // disabled. It then moves on, or shows the finish display if this is the last
                    // step.
                    if (await Validate(false))
                    {
                        if (!UpdatingData)
                        {
                            if (await Save())
                            {
                                await FinishDisplay();
                            }
                        }
                        else
                        {
                            if (await Update())
                            {
                                if (!String.IsNullOrEmpty(SMSToken))
                                {
                                    for (int i = 0; i <= currentStep.Index; i++) Steps[i].IsEnabled = false;
                                    if (currentStep.Index < LastStepIndex) NextStep();
                                    else await FinishDisplay();
                                }
                                else
                                {
                                    await FinishDisplay();
                                }

                            }
                        }
                    }
                    IsBusy = false;
                }
                Saving = false;
            };
        }
    }
}
