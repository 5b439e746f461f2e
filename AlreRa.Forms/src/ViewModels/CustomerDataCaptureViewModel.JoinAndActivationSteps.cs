/*
 * Builds two steps of a step-by-step customer capture flow as Xamarin.Forms views created in code,
 * with each step's view placed in a ScrollView on grid row 1. The join step holds one mandatory
 * card-number field. Its validatable value is stored under a "card_<index>" key, and the bindings,
 * the summary item and change watching all reach it through that key; its barcode rules come from
 * setup values. The activation step offers email or SMS activation and saves or updates the
 * customer through its finish button. When the save returns an SMS token, the step reveals a
 * six-digit code field that is checked through SyvatecService. Both methods take the step's index
 * from the step list's current count, so Index matches the step's position in the list, and both
 * set their bindings through InvokeOnMainThread once the views exist.
 */
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.TextInputLayout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syvatec.Forms;
using Syvatec.Forms.ValidationRules;
using Syvatec.Forms.ViewModels;
using AlreRa.Forms.Models;
using AlreRa.Forms.Resources;
using AlreRa.Forms.Services;
using AlreRa.Forms.ValidationRules;
using AlreRa.Forms.Views;
using Xamarin.Forms;
using jsonRecord = Syvatec.Forms.Models.jsonRecord;

namespace AlreRa.Forms.ViewModels
{
    public partial class CustomerDataCaptureViewModel : BaseViewModel
    {
        void AddJoinPage(List<StepItem> steps, List<StackLayout> summaries)
        {
            // The index is the list count before the step is added, so it equals the step's
            // position. For example, with two steps already present, the index and JoinCardIndex
            // are 2 and the key below is "card_2".
            int addInIndex = JoinCardIndex = steps.Count;
            steps.Add(new StepItem
            {
                Index = addInIndex,
                Title = AppResources.Join,
                ViewModel = this,
                HideOnUpdating = true
            });

            CreateSummaryHeader(summaries, AppResources.Join);

            var stack = new StackLayout
            {
                Margin = new Thickness(16, 0, 16, 0),
                Padding = new Thickness(0),
                Spacing = 8
            };

            SfTextInputLayout input = null;

            // A ValidatableObject<string> is created through its closed generic type and handled
            // through the IValidatableObject interface. Its label, empty value and mandatory flag
            // are set before it is registered anywhere.
            IValidatableObject AddIn = (IValidatableObject)Activator.CreateInstance(typeof(ValidatableObject<>).MakeGenericType(new[] { typeof(string) }));
            AddIn.Label = Setup.setup["CardName"]?.ToString();
            AddIn.StringValue = null;
            AddIn.Mandatory = true;

            // Card holds a typed reference to the same object, so reading Card gives whatever the
            // entry's binding writes.
            Card = AddIn as ValidatableObject<string>;

            string key = $"card_{addInIndex}";

            // The local AddIn shadows the member. this.AddIn is the view model's collection that
            // the binding paths below index with the same key. The object is also added to the
            // step's ValidatableAddIn list, which ties it to this step.
            this.AddIn.TryAdd(key, AddIn);
            steps[addInIndex].ValidatableAddIn.Add(AddIn);

            var entry = new Entry
            {
                Keyboard = Keyboard.Telephone,
                MaxLength = 128,
                IsSpellCheckEnabled = false,
                IsTextPredictionEnabled = false
            };
            entry.SetDynamicResource(VisualElement.StyleProperty, "Entry_OnSurface");
            entry.Completed += _page.AddIn_Completed;
            entry.Focused += _page.AddIn_Focused;

            input = new SfTextInputLayout
            {
                InputView = entry
            };
            // Every change of the layout's HasError property re-runs Validate(true), except while
            // Loading is set. This keeps CurrentStep.Validated, and so the Next button's enabled
            // state, in step with the field.
            input.PropertyChanged += async (s, e) =>
            {
                if (e.PropertyName == nameof(SfTextInputLayout.HasError))
                {
                    if (!Loading)
                    {
                        await Validate(true);
                    }
                }
            };

            stack.Children.Add(input);

            if (AddIn.Mandatory)
            {
                input.HelperText = Syvatec.Forms.Resources.AppResources.Required;
            }

            input.SetDynamicResource(VisualElement.StyleProperty, "InputLayout_OnSurface");

            // The object was created as ValidatableObject<string>, so this match succeeds and
            // gives typed access to its Validations list.
            if (AddIn is ValidatableObject<string> p) //Add rules
            {
                // The GTIN rule is added only when the setup lists exactly one barcode type and
                // that type is "1". A value of "1,2", or no value at all, adds no GTIN rule.
                var types = Setup.setup["JoinCard_Barcode_Types"]?.ToString().Split(',');
                if (types != null && types.Count() == 1)
                {
                    if (types[0] == "1")
                    {
                        p.Validations.Add(new GTINBarcodeRule<string> { ValidationMessage = Syvatec.Forms.Resources.AppResources.InvalidBarcode });
                    }
                }

                // A non-empty configured pattern adds two rules that use it: one reports an
                // invalid barcode, the other reports that the barcode already exists.
                var barcodeRegex = Setup.setup["JoinCard_Barcode_Regex"]?.ToString();
                if (!string.IsNullOrEmpty(barcodeRegex))
                {
                    p.Validations.Add(new BarcodeRegexRule<string>(barcodeRegex) { ValidationMessage = Syvatec.Forms.Resources.AppResources.InvalidBarcode });
                    p.Validations.Add(new ExistsBarcodeRegexRule<string>(barcodeRegex) { ValidationMessage = AppResources.BarcodeAlreadyExists });
                }
            }

            // Trailing asterisks are trimmed from the label for the summary entry, so "Card*"
            // becomes "Card". The summary item uses the same key as the field.
            CreateSummaryItem(summaries.Last(), "card", AddIn.Label.TrimEnd('*'), key);

            var button = new SfButton
            {
                Text = Syvatec.Forms.Resources.AppResources.Next.ToUpper(),
                HorizontalOptions = LayoutOptions.End
            };
            button.SetDynamicResource(VisualElement.StyleProperty, "CONTAINED");
            // Next only advances. Its IsEnabled is bound below to CurrentStep.Validated, so the
            // button is disabled while the current step is not validated.
            button.Clicked += (s, e) =>
            {
                NextStep();
            };
            var grid = new Grid { Margin = new Thickness(16, 12), Padding = 0 };
            grid.Children.Add(button);
            stack.Children.Add(grid);

            //bottom padding
            stack.Children.Add(new StackLayout { HeightRequest = 72 });

            var scrollView = new ScrollView
            {
                Content = stack
            };
            scrollView.SetValue(Grid.RowProperty, 1);


            // The last step is the one added above, because nothing is added to the list in
            // between.
            steps.Last().ScrollView = scrollView;

            // Binding paths index the AddIn collection with the step's key, for example
            // "AddIn[card_2].StringValue".
            Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
            {
                entry.SetBinding(Entry.TextProperty, $"AddIn[{key}].StringValue");
                input.SetBinding(SfTextInputLayout.HintProperty, $"AddIn[{key}].Label");
                input.SetBinding(SfTextInputLayout.ErrorTextProperty, $"AddIn[{key}].Error");
                input.SetBinding(SfTextInputLayout.HasErrorProperty, $"AddIn[{key}].HasError");
                button.SetBinding(VisualElement.IsEnabledProperty, $"CurrentStep.Validated");
                // A card typed right the first time changes no error state, so the step is
                // checked again on each change of the number.
                WatchField(key);
            });
        }

        void AddActivationPage(List<StepItem> steps)
        {
            // The index is read before the views are built. The step itself is added near the end
            // of the method, at this same position, as long as nothing else is added to the list
            // in between.
            int activationIndex = steps.Count;
            var stack = new StackLayout
            {
                Margin = new Thickness(16, 0, 16, 0),
                Padding = new Thickness(0),
                Spacing = 8
            };

            Label label;

            // Option selector stack
            {
                label = new Label
                {
                    Text = AppResources.SelectActivationMode,
                    FontSize = 14,
                    MaxLines = 1,
                    LineBreakMode = LineBreakMode.WordWrap
                };
                label.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive");
                stack.Children.Add(label);
            }

            // Syvatec sent sms activation stack
            StackLayout sms_activation_stack;
            // The SMS code section starts hidden. It is shown only when an SMS token exists,
            // either after a save or when the step appears again.
            sms_activation_stack = new StackLayout
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                Spacing = 8,
                IsVisible = false
            };

            // This list is the chip source, and the OnAppearing handler below refills it. The first
            // entry decides which mode is preselected when both are offered.
            List<jsonRecord> chipsTexts = new List<jsonRecord>();
            // Choice chips display each record's description. The record's code, "email" or "sms",
            // is what the selection handler reads.
            SfChipGroup chipGroup = new SfChipGroup
            {
                Type = SfChipsType.Choice,
                Margin = new Thickness(0, 0, 0, 16),
                ChipPadding = new Thickness(0, 0, 8, 8),
                DisplayMemberPath = "description"
            };
            chipGroup.SetDynamicResource(SfChipGroup.SelectedChipBackgroundColorProperty, "Primary");
            chipGroup.SetDynamicResource(SfChipGroup.SelectedChipTextColorProperty, "OnPrimary");

            stack.Children.Add(chipGroup);

            label = new Label
            {
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 8),
                MaxLines = 3,
                LineBreakMode = LineBreakMode.WordWrap
            };
            label.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive");

            sms_activation_stack.Children.Add(label);

            SfTextInputLayout input = null;

            var entry = new Entry
            {
                Keyboard = Keyboard.Telephone,
                MaxLength = 6,
                IsSpellCheckEnabled = false,
                IsTextPredictionEnabled = false
            };

            // The handler clears both activation flags and then sets one from the selected chip's
            // code. Any code other than "email" counts as SMS, and with no selection both flags
            // stay null. FinishText is raised so the finish button's label follows the choice.
            chipGroup.SelectionChanged += (s, e) =>
            {
                sms_activation_stack.IsVisible = false;
                EmailActivation = null;
                SMSActivation = null;

                if (chipGroup.SelectedItem is jsonRecord record)
                {
                    if (record.code == "email")
                    {
                        EmailActivation = true;
                    }
                    else
                    {
                        SMSActivation = true;
                    }
                }
                OnPropertyChanged(nameof(FinishText));
            };

            entry.SetDynamicResource(VisualElement.StyleProperty, "Entry_OnSurface");
            // The code is only checked once exactly six characters are entered, which matches
            // MaxLength 6. The lambda uses input, which is assigned further down; because the
            // variable is captured, the lambda sees the layout once it has been created.
            entry.TextChanged += async (s, e) =>
            {
                if ((e.NewTextValue?.Length ?? 0) == 6)
                {
                    IsBusy = true;
                    await Task.Delay(50);
                    try
                    {
                        // ProcessToken receives the current SMSToken and the typed code. On
                        // success the error is cleared, SMS activation is marked true and the flow
                        // ends through FinishDisplay. On failure the setup's error text is shown
                        // and SMSActivation is set to false.
                        if (await SyvatecService.ProcessToken(SMSToken, e.NewTextValue))
                        {
                            input.ErrorText = null;
                            input.HasError = false;
                            IsBusy = false;
                            SMSActivation = true;
                            OnPropertyChanged(nameof(FinishText));
                            await FinishDisplay();
                        }
                        else
                        {
                            input.ErrorText = Setup.setup["AccountActivation_SMS_InsertCode_InvalidCodeEntered_Text"].ToString();
                            input.HasError = true;
                            IsBusy = false;
                            SMSActivation = false;
                            OnPropertyChanged(nameof(FinishText));
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception clears the busy state and shows its message, leaving
                        // SMSActivation as it was.
                        IsBusy = false;
                        await Syvatec.Forms.Syvatec.DisplayAlert(ex.Message);
                    }
                }
                else
                {
                    // Any length other than six marks SMSActivation false, so editing a code after
                    // a failed attempt resets the flag until six digits are entered again.
                    SMSActivation = false;
                    OnPropertyChanged(nameof(FinishText));
                }
                OnPropertyChanged(nameof(FinishText));
            };

            input = new SfTextInputLayout
            {
                Margin = new Thickness(0),
                InputView = entry,
                Hint = AppResources.VerificationCode
            };
            input.SetDynamicResource(VisualElement.StyleProperty, "InputLayout_OnSurface");

            sms_activation_stack.Children.Add(input);

            stack.Children.Add(sms_activation_stack);

            var button = new SfButton
            {
                Text = Setup.setup["AccountActivation_SMS_InsertCode_Resend_Text"].ToString(),
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(-8, -8, 0, 0)
            };
            button.SetDynamicResource(VisualElement.StyleProperty, "TEXT");
            // Resend asks the service for a new token based on the current one. A non-empty
            // returned token replaces SMSToken, so the next ProcessToken call uses it. Otherwise
            // the alert shows "Error: " followed by the response error instead of the success
            // text.
            button.Clicked += async (s, e) =>
            {
                IsBusy = true;
                await Task.Delay(50);
                try
                {
                    jsonTokenAction response = await SyvatecService.ResendToken(SMSToken);
                    IsBusy = false;
                    string successMessage = Setup.setup["AccountActivation_SMS_InsertCode_SentSuccesfully_Text"].ToString();

                    if (!string.IsNullOrEmpty(response.token))
                    {
                        SMSToken = response.token;
                    }
                    else
                    {
                        successMessage = "Error: " + response.error;
                    }

                    await Syvatec.Forms.Syvatec.DisplayAlert(successMessage);
                }
                catch (Exception ex)
                {
                    IsBusy = false;
                    await Syvatec.Forms.Syvatec.DisplayAlert(ex.Message);
                }
            };

            {
                var grid = new Grid { Margin = new Thickness(0, 8), Padding = 0 };
                grid.Children.Add(button);
                sms_activation_stack.Children.Add(grid);
            }

            //bottom padding
            sms_activation_stack.Children.Add(new StackLayout { HeightRequest = 72 });

            {
                // The button variable is reused for the finish button. The FinishText binding at
                // the end of the method therefore attaches to this button, not to the resend
                // button.
                button = new SfButton
                {
                    HorizontalOptions = LayoutOptions.End
                };
                button.SetDynamicResource(VisualElement.StyleProperty, "CONTAINED");
                button.Clicked += async (s, e) =>
                {
                    // Saving blocks a second tap while a save is running. Both Saving and IsBusy
                    // are reset before the handler returns: at its end, or in the declined-abort
                    // branch.
                    if (Saving)
                    {
                        return;
                    }

                    Saving = true;
                    IsBusy = true;
                    await Task.Delay(50);

                    // With no SMS token pending, a tap validates the form and then saves a new
                    // customer, or calls Update when UpdatingData is set. With a token already
                    // pending, the tap is handled as an abort. If validation or the save fails,
                    // nothing else happens besides the flag reset.
                    if (string.IsNullOrEmpty(SMSToken))
                    {
                        if (await Validate(false))
                        {
                            if (!UpdatingData)
                            {
                                if (await Save())
                                {
                                    // After a successful save, an SMSToken that is still empty
                                    // means there is no code to enter. If SMS was chosen, an alert
                                    // says SMS sending is not configured, with a different message
                                    // when an email is on file. Then every step up to the current
                                    // one is disabled, and the flow advances or finishes depending
                                    // on whether this is the last step.
                                    if (string.IsNullOrEmpty(SMSToken))
                                    {
                                        if (SMSActivation != null && (SMSActivation ?? false))
                                        {
                                            if (string.IsNullOrEmpty(Email?.Value))
                                            {
                                                await Syvatec.Forms.Syvatec.DisplayAlert(AppResources.SMSSendingNotConfigured);
                                            }
                                            else
                                            {
                                                await Syvatec.Forms.Syvatec.DisplayAlert(AppResources.SMSSendingNotConfiguredHowever);
                                            }
                                        }

                                        for (int index = 0; index <= currentStep.Index; index++)
                                        {
                                            Steps[index].IsEnabled = false;
                                        }

                                        if (currentStep.Index < LastStepIndex)
                                        {
                                            NextStep();
                                        }
                                        else
                                        {
                                            await FinishDisplay();
                                        }
                                    }
                                    else
                                    {
                                        // A token returned by the save keeps the user on this
                                        // step. The code section is revealed and the entry is
                                        // focused.
                                        OnPropertyChanged(nameof(FinishText));
                                        sms_activation_stack.IsVisible = true;
                                        entry?.Focus();
                                    }
                                }
                            }
                            else
                            {
                                // After Update, the same follow-up runs as after Save: alerts,
                                // disabling the earlier steps, then advancing or finishing, or
                                // revealing the code entry when a token came back.
                                if (await Update())
                                {
                                    if (string.IsNullOrEmpty(SMSToken))
                                    {
                                        if (SMSActivation != null && (SMSActivation ?? false))
                                        {
                                            if (string.IsNullOrEmpty(Email?.Value))
                                            {
                                                await Syvatec.Forms.Syvatec.DisplayAlert(AppResources.SMSSendingNotConfigured);
                                            }
                                            else
                                            {
                                                await Syvatec.Forms.Syvatec.DisplayAlert(AppResources.SMSSendingNotConfiguredHowever);
                                            }
                                        }
                                        for (int index = 0; index <= currentStep.Index; index++)
                                        {
                                            Steps[index].IsEnabled = false;
                                        }

                                        if (currentStep.Index < LastStepIndex)
                                        {
                                            NextStep();
                                        }
                                        else
                                        {
                                            await FinishDisplay();
                                        }
                                    }
                                    else
                                    {
                                        OnPropertyChanged(nameof(FinishText));
                                        sms_activation_stack.IsVisible = true;
                                        entry?.Focus();
                                    }
                                }
                            }
                        }
                    }
                    else // abort
                    {
                        if (!string.IsNullOrEmpty(SMSToken))
                        {
                            // Aborting asks for confirmation. Declining resets the busy flags and
                            // leaves the step as it is. Confirming marks SMSActivation false and
                            // ends the flow through FinishDisplay.
                            if (!await Syvatec.Forms.Syvatec.DisplayAlert(AppResources.WouldYouLikeToAbortActivation, AppResources.Abort))
                            {
                                IsBusy = false;
                                Saving = false;
                                return; // cancel aborting activation
                            }
                        }

                        SMSActivation = false;
                        await FinishDisplay();
                    }

                    IsBusy = false;
                    Saving = false;
                };
                var grid = new Grid { Margin = new Thickness(16, 12), Padding = 0 };
                grid.Children.Add(button);
                stack.Children.Add(grid);
            }

            {
                //bottom padding
                stack.Children.Add(new StackLayout { HeightRequest = 72 });
            }

            var scrollView = new ScrollView
            {
                Content = stack
            };
            scrollView.SetValue(Grid.RowProperty, 1);
            // OnAppearing rebuilds the chip list and the preselection each time the step is shown,
            // so changes made in earlier steps to email, phone or the token take effect.
            steps.Add(new StepItem
            {
                Index = activationIndex,
                Title = AppResources.ActivationMode,
                ViewModel = this,
                OnAppearing = async () =>
                {
                    sms_activation_stack.IsVisible = false;
                    // The chips are made afresh on each appearance (not added to last time's).
                    chipsTexts = new List<jsonRecord>();

                    // The email option needs an email and no pending SMS token. It is also dropped
                    // when the setup's activation mode is "sms", compared case-insensitively,
                    // unless data is being updated.
                    bool emailExists = !string.IsNullOrEmpty(Email?.Value) && string.IsNullOrEmpty(SMSToken);
                    bool phoneExists = !string.IsNullOrEmpty(Phone?.Value);

                    // For example, when not updating, with mode "SMS" and both email and phone
                    // present, hasOptions is false and hasCodeOption is true. The result is a
                    // single SMS chip, preselected, with EmailActivation false and SMSActivation
                    // true.
                    bool hasOptions = (UpdatingData || Setup.setup["AccountActivation_Mode"]?.ToString().ToLower() != "sms") && emailExists;
                    bool hasCodeOption = phoneExists;

                    if (hasOptions)
                    {
                        chipsTexts.Add(new jsonRecord { code = "email", description = AppResources.Email.ToUpper() });
                    }

                    if (hasCodeOption)
                    {
                        chipsTexts.Add(new jsonRecord { code = "sms", description = AppResources.SMS.ToUpper() });
                    }

                    chipGroup.ItemsSource = chipsTexts;

                    label.Text = string.Format(Setup.setup["AccountActivation_SMS_InsertCode_Text"]?.ToString(), Phone?.Value);

                    // Exactly one option means the list holds one chip, which is selected, and
                    // each flag mirrors its own option.
                    if ((hasOptions && !hasCodeOption) || (!hasOptions && hasCodeOption))
                    {
                        chipGroup.SelectedItem = chipsTexts[0];
                        EmailActivation = hasOptions;
                        SMSActivation = hasCodeOption;
                    }
                    else if (!hasOptions && !hasCodeOption)
                    {
                        // With neither option there are no chips, and email activation is assumed.
                        EmailActivation = true;
                    }
                    else
                    {
                        // With both options the email chip was added first, so chipsTexts[0] is
                        // always the email chip here. For example, when updating with an email, a
                        // phone and no token, email is preselected and EmailActivation is true;
                        // SMSActivation is not set in this branch.
                        chipGroup.SelectedItem = chipsTexts[0];
                        if (chipsTexts[0].code == "email")
                        {
                            EmailActivation = hasOptions;
                        }
                        else
                        {
                            SMSActivation = hasCodeOption;
                        }
                    }

                    // A token still pending from an earlier save reopens the code section and
                    // focuses the entry.
                    if (!string.IsNullOrEmpty(SMSToken))
                    {
                        sms_activation_stack.IsVisible = true;
                        entry?.Focus();
                    }

                    OnPropertyChanged(nameof(FinishText));
                },
                HideOnUpdatingFunc = () =>
                {
                    // The step is hidden only when updating with no pending token. Once an update
                    // has returned a token, the step stays visible so the code can be entered.
                    return UpdatingData && string.IsNullOrEmpty(SMSToken);
                }
            });

            steps.Last().ScrollView = scrollView;

            Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
            {
                // The finish button's text follows FinishText, which the chip, code and finish
                // handlers raise whenever the activation flags change.
                button.SetBinding(SfButton.TextProperty, "FinishText");
            });
        }
    }
}
