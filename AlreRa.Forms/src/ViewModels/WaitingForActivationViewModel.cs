/*
 * Drives the account activation screen. It loads pending activation tokens, lets the user pick a
 * token and an email or SMS channel, validates the contact values and sends the activation
 * request. AddActivationLayout must run before a token is selected, because the CurrentToken
 * setter, Validate and FinishCommand use the chip group, code entry and SMS panel it creates.
 * Selecting a token copies its email and phone into the validated fields, preselects a channel and
 * revalidates, which sets Validated and so can enable FinishCommand. The first finish press sends
 * the request: email activation ends there, while SMS activation reveals a six-digit code entry
 * whose completion confirms the token, and a later press offers to abort. EmailActivation and
 * SMSActivation record that progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.TextInputLayout;
using Syvatec.Forms;
using Syvatec.Forms.Models;
using Syvatec.Forms.ValidationRules;
using Syvatec.Forms.ViewModels;
using AlreRa.Forms.Models;
using AlreRa.Forms.Resources;
using AlreRa.Forms.Services;
using AlreRa.Forms.ValidationRules;
using Xamarin.Forms;

namespace AlreRa.Forms.ViewModels
{
    class WaitingForActivationViewModel : BaseViewModel
    {
        /// <summary>
        /// Set while a finish press is being handled. FinishCommand can execute only when it is
        /// false, and the local Finish also returns at once if it is set.
        /// </summary>
        private bool Saving;

        public WaitingForActivationViewModel(IPageHasViewModel page) : base(page)
        {
            Email = new ValidatableObject<string>
            {
                Value = null,
                Label = AppResources.Email,
                ForceLower = true
            };
            Email.Validations.Add(new EmailRule<string>()
            {
                ValidationMessage = Syvatec.Forms.Resources.AppResources.InvalidEmailAddress
            });

            // The existence checks are added only when this setup entry is the string "1". A null
            // entry leaves them off.
            if (AlreRa.Setup.setup["AccountActivation_EmailOrPhoneCheckExists"]?.ToString() == "1")
            {
                // The CustomerId lambda reads CurrentToken when the rule checks, not when it is
                // built, so it follows whichever token is selected at that moment.
                Email.Validations.Add(new ExistsEmailRule<string>()
                {
                    ValidationMessage = AppResources.EmailAlreadyExists,
                    CustomerId = () => CurrentToken?.customer
                });
            }

            Phone = new ValidatableObject<string>
            {
                Value = null,
                Label = AppResources.Phone,
                ForceUpper = true
            };
            Phone.Validations.Add(new PhoneRule<string>()
            {
                ValidationMessage = Syvatec.Forms.Resources.AppResources.InvalidMobilePhone
            });

            if (AlreRa.Setup.setup["AccountActivation_EmailOrPhoneCheckExists"]?.ToString() == "1")
            {
                Phone.Validations.Add(new ExistsPhoneRule<string>()
                {
                    ValidationMessage = AppResources.PhoneAlreadyExists,
                    CustomerId = () => CurrentToken?.customer
                });
            }

            // The command body only starts the local async void Finish, so it returns while Finish
            // is still running. CanExecute needs a validated form and no press in progress.
            FinishCommand = new Command(() => {

                async void Finish()
                {
                    // The guard together with ChangeCanExecute disables the button for the whole
                    // press. Every later exit clears Saving again.
                    if (Saving) { return; }
                    Saving = true;
                    IsBusy = true;
                    // Yields once after IsBusy is set, before the work starts.
                    await Task.Delay(50);

                    FinishCommand.ChangeCanExecute();

                    // Both flags null means no request has been sent for this token yet, so this
                    // press sends one for the selected chip. If no chip is selected, the press
                    // only reaches the reset at the end.
                    if (!EmailActivation.HasValue && !SMSActivation.HasValue)
                    {
                        if (chipGroup.SelectedItem is jsonRecord _record)
                        {
                            string code = _record.code;
                            string text;
                            string other;

                            // The chosen channel takes the edited field value, and the other one
                            // keeps the token's stored value. Choosing email sends the edited
                            // Email with the token's phone; choosing sms sends the token's email
                            // with the edited Phone.
                            if (code == "email")
                            {
                                EmailActivation = true;

                                text = Email.StringValue;
                                other = CurrentToken.Phone;
                            }
                            else
                            {
                                SMSActivation = true;

                                text = CurrentToken.Email;
                                other = Phone.StringValue;
                                // Raising FinishText turns the button label to Abort, now that
                                // SMSActivation is true.
                                OnPropertyChanged(nameof(FinishText));
                            }

                            try
                            {
                                jsonValidateenrollment res = await SyvatecService.UpdateActivationToken(_record.code, text, other, CurrentToken.token);

                                // An empty status means the request succeeded. Any other status is
                                // shown as an error with its details.
                                if (String.IsNullOrEmpty(res.status))
                                {
                                    if (_record.code == "sms")
                                    {
                                        if (res.actions != null && res.actions.Count() > 0)
                                        {
                                            foreach (jsonAction action in res.actions)
                                            {
                                                // The action type is compared lowercased. Its token
                                                // is what ProcessToken and ResendToken use later.
                                                // The press then ends at the shared reset below,
                                                // leaving SMSActivation true so that the next press
                                                // aborts.
                                                if (action.type.ToLower() == "validatemobilenumber")
                                                {
                                                    SMSToken = action.token;

                                                    if (sms_activation_stack != null)
                                                    {
                                                        sms_activation_stack.IsVisible = true;
                                                    }

                                                    entry?.Focus();
                                                }

                                            }
                                        }
                                        else
                                        {
                                            // No actions means no code will arrive. The press
                                            // state is reset, one of two messages is shown
                                            // depending on whether Email has a value, and the
                                            // screen is hidden.
                                            IsBusy = false;
                                            Saving = false;
                                            FinishCommand.ChangeCanExecute();

                                            if (String.IsNullOrEmpty(Email?.Value))
                                            {
                                                await Syvatec.Forms.Syvatec.DisplayAlert(AppResources.SMSSendingNotConfigured);
                                            }
                                            else
                                            {
                                                await Syvatec.Forms.Syvatec.DisplayAlert(AppResources.SMSSendingNotConfiguredHowever);
                                            }
                                            // Assigning the field skips the CurrentToken setter,
                                            // so neither its resets nor the HasCurrentToken
                                            // notification happen here.
                                            currentToken = null;
                                            await Syvatec.Forms.Syvatec.Hide();
                                            return;
                                        }

                                        
                                    }

                                }
                                else
                                {
                                    StringBuilder sb = new StringBuilder();
                                    String title = null;

                                    // Clearing both flags returns to the not-started state, so the
                                    // next press sends a new request.
                                    EmailActivation = null;
                                    SMSActivation = null;
                                    OnPropertyChanged(nameof(FinishText));

                                    IsBusy = false;
                                    Saving = false;
                                    FinishCommand.ChangeCanExecute();

                                    title = res.error;
                                    // Each detail becomes one line, "ref - info", under the error
                                    // title.
                                    foreach (jsonDetail detail in res.detail)
                                    {
                                        sb.AppendLine(String.Format("{0} - {1}", detail._ref, detail.info));
                                    }

                                    await Syvatec.Forms.Syvatec.DisplayAlert(title, sb.ToString(), null, Syvatec.Forms.Resources.AppResources.Done);

                                    return;
                                }

                                // Email activation finishes on the first successful request. SMS
                                // activation continues in the code entry handler.
                                if (EmailActivation == true)
                                {
                                    IsBusy = false;
                                    await Syvatec.Forms.Syvatec.DisplayAlert(AppResources.DoubleOptinChangedSuccessfully);
                                    currentToken = null;
                                    await Syvatec.Forms.Syvatec.Hide();
                                }

                            }
                            catch (Exception ex)
                            {
                                // A thrown request restores the not-started state and shows the
                                // exception message.
                                IsBusy = false;
                                Saving = false;
                                FinishCommand.ChangeCanExecute();

                                EmailActivation = null;
                                SMSActivation = null;
                                OnPropertyChanged(nameof(FinishText));

                                Console.WriteLine("WaitingForActivationViewModel.FinishCommand: Throw Exceptions " + ex.Message);
                                await Syvatec.Forms.Syvatec.DisplayAlert(ex.Message);
                                return;
                            }

                        }
                    }
                    else if (SMSActivation.GetValueOrDefault())
                    {
                        // While an SMS code is awaited, the button means abort. Declining the
                        // confirmation re-enables it and keeps waiting.
                        IsBusy = false;
                        if (!await Syvatec.Forms.Syvatec.DisplayAlert(AppResources.WouldYouLikeToAbortActivation, AppResources.Abort))
                        {
                            Saving = false;
                            FinishCommand.ChangeCanExecute();
                            return;
                        }

                        // Accepting clears the activation state and hides the code panel before
                        // hiding the screen.
                        EmailActivation = null;
                        SMSActivation = null;
                        sms_activation_stack.IsVisible = false;
                        OnPropertyChanged(nameof(FinishText));
                        IsBusy = false;
                        await Syvatec.Forms.Syvatec.Hide();
                    }

                    
                    // Common end of every press that did not return earlier.
                    Saving = false;
                    FinishCommand.ChangeCanExecute();
                    IsBusy = false;
                    return;
                }
                Finish();

            }, () => 
                Validated && !Saving
            );
        }

        /// <summary>
        /// Replaces Tokens with the server list. The setter also raises HasTokens.
        /// </summary>
        public async Task Refresh()
        {
            Tokens = await SyvatecService.GetActivationTokens();
        }

        public Command FinishCommand { get; set; }

        /// <summary>
        /// False when Tokens is null, because the lifted comparison null &gt; 0 is false.
        /// </summary>
        public bool HasTokens => Tokens?.Count() > 0;

        IEnumerable<LoyaltyCustomerActivationToken> tokens;
        public IEnumerable<LoyaltyCustomerActivationToken> Tokens
        {
            get => tokens;
            private set
            {
                SetProperty(ref tokens, value);
                OnPropertyChanged(nameof(HasTokens));
            }
        }

        /// <summary>
        /// Setting a token resets all activation state for it, while setting null only raises
        /// HasCurrentToken.
        /// </summary>
        LoyaltyCustomerActivationToken currentToken;
        public LoyaltyCustomerActivationToken CurrentToken
        {
            get => currentToken;
            set
            {
                SetProperty(ref currentToken, value);
                if (currentToken != null)
                {
                    Email.Value = currentToken.Email;
                    Phone.Value = currentToken.Phone;
                    EmailActivation = null;
                    SMSActivation = null;
                    SMSToken = null;
                    entry.Text = null;
                    sms_activation_stack.IsVisible = false;
                    OnPropertyChanged(nameof(FinishText));
                    // AddActivationLayout builds the chip items as email then sms. So index 0
                    // preselects email for a "Mail" token, and index 1 selects sms for any other
                    // source.
                    if (currentToken.tokensource == "Mail")
                    {
                        chipGroup.SelectedItem = chipGroup.ItemsSource.Cast<object>().ElementAt(0);
                    }
                    else
                    {
                        chipGroup.SelectedItem = chipGroup.ItemsSource.Cast<object>().ElementAt(1);
                    }
                    // Validate is queued to the main thread from a background task, so it runs
                    // after this setter returns and sees the new field values and chip.
                    Task.Run(() => {
                        Syvatec.Forms.Syvatec.InvokeOnMainThread(async () => {
                            await Validate();
                        });
                    });
                }
                OnPropertyChanged(nameof(HasCurrentToken));
            }
        }


        /// <summary>
        /// Only Validate sets these, showing the field of the chosen channel.
        /// </summary>
        bool phoneIsVisible = false;
        bool emailIsVisible = false;

        public bool HasCurrentToken => currentToken != null;

        public ValidatableObject<string> Phone { get; set; }
        public ValidatableObject<string> Email { get; set; }
        public bool PhoneIsVisible
        {
            get => phoneIsVisible;
            set => SetProperty(ref phoneIsVisible, value);
        }
        public bool EmailIsVisible
        {
            get => emailIsVisible;
            set => SetProperty(ref emailIsVisible, value);
        }

        /// <summary>
        /// Runs every rule on both fields whichever channel is chosen, and also needs the chosen
        /// channel's field to be non-empty. With no chip selected, only the rules count. Example:
        /// sms chosen with an empty Phone gives Validated false even if both rule sets pass.
        /// </summary>
        public async Task Validate()
        {
            bool isValid = true;

            if ((chipGroup.SelectedItem as jsonRecord) is jsonRecord _record)
            {
                if (_record.code == "email")
                {
                    PhoneIsVisible = false;
                    EmailIsVisible = true;
                    if (String.IsNullOrEmpty(Email.StringValue))
                    {
                        isValid = false;
                    }
                }
                else
                {
                    PhoneIsVisible = true;
                    EmailIsVisible = false;
                    if (String.IsNullOrEmpty(Phone.StringValue))
                    {
                        isValid = false;
                    }
                }
            }

            // The two are awaited in turn, so the phone's existence lookup starts only after the
            // email's has finished.
            bool EmailIsValid = await Email.Validate();
            bool PhoneIsValid = await Phone.Validate();

            Validated = EmailIsValid && PhoneIsValid && isValid;
        }


        bool validated = false;
        // Set on every validation, also to the same value, so InsertCodeLabel follows the phone.
        [PropertyChanged.DoNotCheckEquality]
        public bool Validated
        {
            get => validated;
            set
            {
                // ChangeCanExecute makes the finish button read Validated again.
                SetProperty(ref validated, value);
                FinishCommand.ChangeCanExecute();

                OnPropertyChanged(nameof(InsertCodeLabel));
            }
        }

        public string FinishText
        {
            get
            {
                // The label reads Abort exactly when SMSActivation is true, which matches the
                // abort branch of FinishCommand.
                if (!SMSActivation.GetValueOrDefault())
                {
                    return AppResources.Active.ToUpper();
                }
                else
                {
                    return AppResources.Abort.ToUpper();
                }
            }
        }

        /// <summary>
        /// Activation progress for the current token: both are null before a request, and the
        /// chosen channel's flag becomes true once its request is sent.
        /// </summary>
        bool? EmailActivation = null;
        bool? SMSActivation = null;
        /// <summary>
        /// Comes from the validatemobilenumber action and is used for code confirmation and resend.
        /// A resend may replace it.
        /// </summary>
        String SMSToken = null;

        /// <summary>
        /// AddActivationLayout supplies or creates these, so they are null until it runs. The
        /// CurrentToken setter dereferences all three.
        /// </summary>
        SfChipGroup chipGroup = null;
        StackLayout sms_activation_stack = null;
        Entry entry = null;

        /// <summary>
        /// Fills the chip group with the two channels and adds a panel to ActivateLayout holding
        /// the hidden SMS code section and the finish button. The bindings at the end use this
        /// class's property names, so they resolve only when the controls' binding context is this
        /// view model.
        /// </summary>
        public void AddActivationLayout(SfChipGroup ChipGroup, StackLayout ActivateLayout)
        {
            chipGroup = ChipGroup;

            StackLayout content_stack = new StackLayout()
            {
                Margin = new Thickness(16, 0, 16, 0),
                Padding = new Thickness(0),
                Spacing = 8
            };

            sms_activation_stack = new StackLayout()
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                Spacing = 8,
                IsVisible = false
            };

            Label lbl_insert_sms_code = new Label()
            {
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 8),
                MaxLines = 3,
                LineBreakMode = LineBreakMode.WordWrap
            };
            lbl_insert_sms_code.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive");
            sms_activation_stack.Children.Add(lbl_insert_sms_code);

            SfTextInputLayout input = null;

            // The telephone keyboard and six-character limit match the code length the TextChanged
            // handler waits for.
            entry = new Entry() {
                Keyboard = Keyboard.Telephone,
                MaxLength = 6,
                IsSpellCheckEnabled = false,
                IsTextPredictionEnabled = false
            };
            entry.SetDynamicResource(Entry.StyleProperty, "Entry_OnSurface");
            entry.TextChanged += async (s, e) => {

                // Only a full six-character entry is submitted. Any other length just refreshes
                // FinishText.
                if (e.NewTextValue?.Length == 6)
                {
                    IsBusy = true;
                    await Task.Delay(50);

                    try {

                        // Confirms the code against SMSToken. On success the screen closes; on
                        // failure the layout shows the invalid-code text from setup and the entry
                        // stays open for another try.
                        if(await SyvatecService.ProcessToken(SMSToken, e.NewTextValue)){
                            input.ErrorText = null;
                            input.HasError = false;
                            OnPropertyChanged(nameof(FinishText));
                            IsBusy = false;
                            await Syvatec.Forms.Syvatec.DisplayAlert(AppResources.DoubleOptinSuccessfully);
                            // As in FinishCommand, the backing field is cleared without going
                            // through the setter.
                            currentToken = null;
                            await Syvatec.Forms.Syvatec.Hide();
                        }
                        else{
                            input.ErrorText = AlreRa.Setup.setup["AccountActivation_SMS_InsertCode_InvalidCodeEntered_Text"].ToString(); 
                            input.HasError = true;
                            IsBusy = false;
                            OnPropertyChanged(nameof(FinishText));
                        }
                    }
                    catch (Exception ex) {
                        IsBusy = false;
                        await Syvatec.Forms.Syvatec.DisplayAlert(ex.Message);
                    }
                }
                else
                {
                    OnPropertyChanged(nameof(FinishText));
                }

                OnPropertyChanged(nameof(FinishText));
            };
            // The handler above reads input only when the text changes, and by then this
            // assignment has already happened.
            input = new SfTextInputLayout {
                InputView = entry,
                Hint = AppResources.VerificationCode,
                Margin = new Thickness(0)
            };
            input.SetDynamicResource(SfTextInputLayout.StyleProperty, "InputLayout_OnSurface");
            sms_activation_stack.Children.Add(input);

            ActivateLayout.Children.Add(content_stack);

            SfButton sfButton = new SfButton()
            {
                Text = AlreRa.Setup.setup["AccountActivation_SMS_InsertCode_Resend_Text"].ToString(),
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(-8,-8,0,0)
            };
            sfButton.SetDynamicResource(SfButton.StyleProperty, "TEXT");
            sfButton.Clicked += async (s, e) =>
            {
                IsBusy = true;
                await Task.Delay(50);

                try
                {
                    // A non-empty returned token replaces SMSToken, so later confirmation uses it.
                    // An empty one is reported with the server error instead.
                    jsonTokenAction res = await SyvatecService.ResendToken(SMSToken);
                    IsBusy = false;

                    string title = AlreRa.Setup.setup["AccountActivation_SMS_InsertCode_SentSuccesfully_Text"].ToString();
                    if (!String.IsNullOrEmpty(res.token))
                    {
                        SMSToken = res.token;
                    }
                    else
                    {
                        title = $"Error: {res.error}";
                    }
                    await Syvatec.Forms.Syvatec.DisplayAlert(title);
                }
                catch (Exception ex)
                {
                    IsBusy = false;
                    await Syvatec.Forms.Syvatec.DisplayAlert(ex.Message);
                }
            };

            Grid res_grid = new Grid { Margin = new Thickness(0, 8), Padding = 0 };
            res_grid.Children.Add(sfButton);
            sms_activation_stack.Children.Add(res_grid);

            content_stack.Children.Add(sms_activation_stack);

            // sfButton and res_grid are reused for the finish button, so the bindings below apply
            // to this button and not to the resend one.
            sfButton = new SfButton();
            sfButton.HorizontalOptions = LayoutOptions.End;
            sfButton.SetDynamicResource(SfButton.StyleProperty, "CONTAINED");

            res_grid = new Grid { Margin = new Thickness(0, 12), Padding = 0 };
            res_grid.Children.Add(sfButton);

            content_stack.Children.Add(res_grid);


            // The order matters: the CurrentToken setter selects index 0 for email and index 1 for
            // sms.
            List<jsonRecord> jsons = new List<jsonRecord>();
            jsons.Add(new jsonRecord()
            {
                code = "email",
                description = AppResources.Email.ToUpper()
            });
            jsons.Add(new jsonRecord()
            {
                code = "sms",
                description = AppResources.SMS.ToUpper()
            });
            chipGroup.ItemsSource = jsons;

            lbl_insert_sms_code.SetBinding(Label.TextProperty, nameof(InsertCodeLabel));
            sfButton.SetBinding(SfButton.TextProperty, nameof(FinishText));
            sfButton.SetBinding(SfButton.CommandProperty, nameof(FinishCommand));
        }

        public string InsertCodeLabel
        {
            // Formats the setup text with the phone value as {0}. A null Phone or value becomes an
            // empty argument.
            get => String.Format(AlreRa.Setup.setup["AccountActivation_SMS_InsertCode_Text"]?.ToString(), Phone?.Value);
        }

    }
}
