/*
 * Builds the input control for one form field described by a jsonProperty, registers the value
 * object that the control edits, and adds a matching summary row. The field's Primitive chooses
 * the kind of ValidatableObject to create and sets the entry length and keyboard. The field's Type
 * then chooses the control: phone, email, date, yes/no, province, country, zip code, city, a
 * picker over the field's own items or over a Setup list, or a plain entry. Each value object is
 * offered to AddIn under a key made from the field name and index, stored in EnrollmentData under
 * the item, and added to the step's list, and the controls reach it through binding paths of the
 * form AddIn[key].StringValue. Bindings and some handlers are attached inside InvokeOnMainThread
 * callbacks, after the control is already in the stack, and a counter passed by reference across
 * calls records whether a zip code or a province field came first.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.TextInputLayout;
using Syvatec.Forms;
using Syvatec.Forms.Converters;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Models;
using Syvatec.Forms.Resources;
using Syvatec.Forms.Services;
using Syvatec.Forms.ValidationRules;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Views;
using AlreRa.Forms.Models;
using AlreRa.Forms.ValidationRules;
using AlreRa.Forms.Views;
using Xamarin.Forms;

namespace AlreRa.Forms.ViewModels
{
    public partial class CustomerDataCaptureViewModel : BaseViewModel
    {
        /// <summary>
        /// Called once per field. step collects the field's value object, summary receives its
        /// summary row and stack receives its controls. index is part of the AddIn key, so two
        /// fields with the same name get different keys when their indexes differ.
        /// emailOrPhoneMandatory may be null. _zipCode_Province is shared across calls: it stays 0
        /// until a zip code or a province field is built, then holds 1 or 2 for whichever came
        /// first.
        /// </summary>
        void AddDynamicField(StepItem step, StackLayout summary, StackLayout stack, jsonProperty item, int index, ConcurrentDictionary<string, ValidatableObject<string>> emailOrPhoneMandatory, 
            ref int _zipCode_Province)
        {
            // Only the exact text "true" makes the field mandatory; "True", "1" or null all give
            // false.
            var mandatory = item.mandatory == "true";
            // Plain unless a numeric primitive changes it below; only the fallback entry at the
            // end of the type switch reads this value.
            var keyboard = Keyboard.Plain;
            SfTextInputLayout input = null;
            IValidatableObject validateable;
            ChoicePicker choice = null;
            SfSegmentedControl segmentedControl = null;

            // The numeric cases overwrite item.Length whatever it held before, so those fields end
            // up with entries of at most 20, 9 or 4 characters. The string cases keep a given
            // length.
            switch (item.Primitive)
            {
                case "decimal":

                    keyboard = Keyboard.Numeric;
                    item.Length = 20;

                    // Passing null as the argument list runs the parameterless constructor of
                    // ValidatableObject<decimal?>. From here on the object is used through
                    // IValidatableObject and its StringValue, so the controls below can bind to it
                    // whatever its type argument.
                    validateable = Activator.CreateInstance(typeof(ValidatableObject<>).MakeGenericType(typeof(decimal?)), null) as IValidatableObject;
                    break;

                case "int":

                    keyboard = Keyboard.Numeric;
                    item.Length = 9;

                    validateable = Activator.CreateInstance(typeof(ValidatableObject<>).MakeGenericType(typeof(int?)), null) as IValidatableObject;
                    break;

                case "smallint":

                    keyboard = Keyboard.Numeric;
                    item.Length = 4;

                    validateable = Activator.CreateInstance(typeof(ValidatableObject<>).MakeGenericType(typeof(short?)), null) as IValidatableObject;
                    break;

                case "string":

                    // A string field with no length gets 255; a given length is kept, for example
                    // 40 stays 40.
                    if (item.Length == 0)
                    {
                        item.Length = 255;
                    }
                    validateable = Activator.CreateInstance(typeof(ValidatableObject<>).MakeGenericType(typeof(string)), null) as IValidatableObject;
                    break;

                default:

                    // Only an empty Primitive gets the 255 default here. An unlisted Primitive
                    // with Length 0 keeps 0, and its value object is still a string one.
                    if (String.IsNullOrEmpty(item.Primitive) && item.Length == 0)
                    {
                        item.Length = 255;
                    }
                    validateable = Activator.CreateInstance(typeof(ValidatableObject<>).MakeGenericType(typeof(string)), null) as IValidatableObject;
                    break;
            }

            // The value object starts with the field's label, no value and its mandatory flag, all
            // set before it is registered and bound.
            validateable.Label = item.label;
            validateable.StringValue = null;
            validateable.Mandatory = mandatory;

            // Dots in the name become underscores and the index is appended, for example name
            // "a.b" with index 3 gives "a_b_3". The same key names the value object in every
            // binding path below and in the summary row.
            var key = $"{item.name.Replace(".", "_")}_{index}";

            // The result of TryAdd is ignored. If AddIn already holds this key, the bindings below
            // reach the object stored there, while this new object still goes to EnrollmentData
            // and to the step.
            AddIn.TryAdd(key, validateable);
            EnrollmentData.TryAdd(item, validateable);

            // Every field joins the step's list, including yes/no fields and fields whose type
            // builds no control.
            step.ValidatableAddIn.Add(validateable);


            // Type is compared in lower case, so "TkEmail" and "tkemail" match. The named cases
            // are checked before default, so "kstateprovince" and "kcountry" never reach the
            // general "k" branch.
            switch (item.Type.ToLower())
            {
                case "tkphonenumber":


                    // The cast gives null unless the primitive produced a string value object. For
                    // example, Primitive "int" leaves Phone null, and the phone rules further down
                    // are skipped as well.
                    Phone = validateable as ValidatableObject<string>;

                    // The telephone keyboard is used with the field's length as limit. Spell check
                    // and prediction are off, as in every entry built here.
                    var entry = new Entry()
                    {
                        Keyboard = Keyboard.Telephone,
                        MaxLength = item.Length,
                        IsSpellCheckEnabled = false,
                        IsTextPredictionEnabled = false
                    };

                    entry.SetDynamicResource(VisualElement.StyleProperty, "Entry_OnSurface");

                    // Completion and focus go to the page's handlers; every entry in this method
                    // is wired the same way.
                    entry.Completed += _page.AddIn_Completed;
                    entry.Focused += _page.AddIn_Focused;



                    // The layout wraps the entry. The helper text shown under it carries both the
                    // Required hint and the validation errors.
                    input = new SfTextInputLayout()
                    {
                        InputView = entry
                    };

                    // Runs on every property change of the layout but acts only on HasText. An
                    // emptied field has its value object cleared, and a filled one is validated.
                    input.PropertyChanged += (object sender, PropertyChangedEventArgs e) =>
                    {
                        if (!e.PropertyName.Equals("HasText")) return;

                        Console.WriteLine($"validateable.StringValue {validateable.StringValue}");


                        if (String.IsNullOrEmpty(validateable.StringValue))
                        {
                            validateable.Clear();
                        }
                        else
                        {
                            // The helper text is replaced only when both InputView and Content are
                            // Entry instances. A valid value then shows an empty helper in place
                            // of Required, and an invalid one shows the rule's error message.
                            var validation = input.InputView is Entry && input.Content is Entry;
                            var isvalid = validateable.Validate();

                            if (validation)
                                input.HelperText = validateable.HasError ? validateable.Error : "";
                        }
                    };

                    stack.Children.Add(input);

                    // Required is set after the handler is attached, so it stays shown until the
                    // first HasText change rewrites the helper.
                    if (validateable.Mandatory)
                    {
                        input.HelperText = AppResources.Required;
                    }

                    // The style is applied after the layout is in the stack, the same order used
                    // by most controls below.
                    input.SetDynamicResource(VisualElement.StyleProperty, "InputLayout_OnSurface");

                    if (validateable is ValidatableObject<string> zz)
                    {
                        // The mobile phone rule always applies to a string value object. The
                        // exists check is added only when the setup entry's text is exactly "1",
                        // and a null entry counts as off.
                        zz.Validations.Add(new MobilePhoneRule<string> { ValidationMessage = AppResources.InvalidMobilePhone });

                        if (Setup.setup["AccountActivation_EmailOrPhoneCheckExists"]?.ToString() == "1")
                        {
                            zz.Validations.Add(new ExistsPhoneRule<string> { ValidationMessage = global::AlreRa.Forms.Resources.AppResources.PhoneAlreadyExists });
                        }

                        // Registered under item.name rather than the AddIn key. A null dictionary
                        // skips the call, and because ConcurrentDictionary.TryAdd keeps the first
                        // entry, a second field with the same name is not added.
                        emailOrPhoneMandatory?.TryAdd(item.name, zz);
                    }

                    // The text binding and BindInputLayout are set inside the main-thread
                    // callback, after the layout is already in the stack. Entry.Text binds two-way
                    // by default, so typing writes StringValue and a changed StringValue refills
                    // the entry.
                    Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                    {
                        entry.SetBinding(Entry.TextProperty, $"AddIn[{key}].StringValue");
                        BindInputLayout(input, key);
                    });

                    break;


                case "tkemail":


                    // The email control and its rules need a string value object. ForceLower is
                    // set before any binding writes to it.
                    Email = validateable as ValidatableObject<string>;
                    Email.ForceLower = true;

                    // The email keyboard is used with the field's length as limit and spell check
                    // off.
                    var entry_ = new Entry()
                    {
                        Keyboard = Keyboard.Email,
                        MaxLength = item.Length,
                        IsSpellCheckEnabled = false,
                        IsTextPredictionEnabled = false,

                    };
                    entry_.SetDynamicResource(VisualElement.StyleProperty, "Entry_OnSurface");

                    entry_.Completed += _page.AddIn_Completed;
                    entry_.Focused += _page.AddIn_Focused;

                    input = new SfTextInputLayout
                    {
                        InputView = entry_
                    };

                    // Same HasText handling as the phone field: an emptied field is cleared, a
                    // filled one is validated, and its error fills the helper.
                    input.PropertyChanged += (object sender, PropertyChangedEventArgs e) =>
                    {
                        if (!e.PropertyName.Equals("HasText")) return;

                        if (String.IsNullOrEmpty(validateable.StringValue))
                        {
                            Console.WriteLine($"validateable.StringValue {0}");
                            validateable.Clear();
                        }
                        else
                        {
                            var validation = input.InputView is Entry && input.Content is Entry;
                            var isvalid = validateable.Validate();

                            if (validation)
                                input.HelperText = validateable.HasError ? validateable.Error : "";

                        }
                    };

                    stack.Children.Add(input);

                    if (validateable.Mandatory)
                    {
                        input.HelperText = AppResources.Required;
                    }

                    input.SetDynamicResource(VisualElement.StyleProperty, "InputLayout_OnSurface");

                    // The email rule always applies. The exists check follows the same setup flag
                    // as the phone field, and the object is registered under item.name in the
                    // shared dictionary.
                    if (validateable is ValidatableObject<string> zz_)
                    {
                        zz_.Validations.Add(new EmailRule<string> { ValidationMessage = AppResources.InvalidEmailAddress });


                        if (Setup.setup["AccountActivation_EmailOrPhoneCheckExists"]?.ToString() == "1")
                        {
                            zz_.Validations.Add(new ExistsEmailRule<string> { ValidationMessage = global::AlreRa.Forms.Resources.AppResources.EmailAlreadyExists });
                        }

                        emailOrPhoneMandatory?.TryAdd(item.name, zz_);
                    }

                    // The binding and layout setup run on the main thread, as for the phone field.
                    Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                    {
                        entry_.SetBinding(Entry.TextProperty, $"AddIn[{key}].StringValue");
                        BindInputLayout(input, key);
                    });

                    break;


                case "tkdate":


                    // The date entry is capped at 10 characters with a numeric keyboard, whatever
                    // item.Length holds.
                    var entrydate = new Entry()
                    {
                        Keyboard = Keyboard.Numeric,
                        MaxLength = 10,
                        IsSpellCheckEnabled = false,
                        IsTextPredictionEnabled = false

                    };
                    entrydate.SetDynamicResource(VisualElement.StyleProperty, "Entry_OnSurface");

                    entrydate.Completed += _page.AddIn_Completed;
                    entrydate.Focused += _page.AddIn_Focused;



                    input = new SfTextInputLayout()
                    {
                        InputView = entrydate
                    };

                    // Unlike the phone and email fields, Required is set here before the HasText
                    // handler is attached; the handler still replaces it on the first change.
                    if (validateable.Mandatory)
                    {
                        input.HelperText = AppResources.Required;
                    }

                    // An emptied date is validated rather than cleared. A mandatory date that the
                    // user empties can therefore show an error in its helper, given an Entry as
                    // both InputView and Content.
                    input.PropertyChanged += (object sender, PropertyChangedEventArgs e) =>
                    {
                        if (!e.PropertyName.Equals("HasText")) return;

                        var validation = input.InputView is Entry && input.Content is Entry;
                        var isvalid = validateable.Validate();

                        if (validation)
                            input.HelperText = validateable.HasError ? validateable.Error : "";
                    };

                    stack.Children.Add(input);

                    input.SetDynamicResource(VisualElement.StyleProperty, "InputLayout_OnSurface");

                    if (validateable is ValidatableObject<string> zz_z)
                    {
                        // Only a string value object gets the date rule; a date field with a
                        // numeric primitive has no rule added here.
                        zz_z.Validations.Add(new DateRule<string> { ValidationMessage = AppResources.InvalidDate });
                    }

                    Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                    {
                        entrydate.SetBinding(Entry.TextProperty, $"AddIn[{key}].StringValue");
                        BindInputLayout(input, key);
                        // The date is checked again (its mask) after each change; the step follows its error state.
                        input.PropertyChanged += OnBirthdateChanged;
                    });

                    break;

                case "tkyesno":

                    // The yes/no row is a grid: the label fills the first column, and the
                    // segmented control takes only its own width in the second.
                    var grid = new Grid()
                    {
                        Margin = new Thickness(16, 4, 16, 4),
                        HeightRequest = 48,
                        ColumnSpacing = 8
                    };

                    grid.ColumnDefinitions.Add(new ColumnDefinition());
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });


                    // The Forms9Patch label stays on one line and fits its text to the width, so a
                    // long label shrinks rather than wraps.
                    var label = new Forms9Patch.Label
                    {
                        Text = item.label,
                        FontSize = 16,
                        VerticalOptions = LayoutOptions.Center,
                        Lines = 1,
                        AutoFit = Forms9Patch.AutoFit.Width
                    };

                    label.SetDynamicResource(Xamarin.Forms.Label.TextColorProperty, "OnSurface_Inactive");


                    grid.Children.Add(label, 0, 0);

                    // The control starts on segment 2 with only two segments visible, so the empty
                    // third segment marks an unanswered question without being shown.
                    segmentedControl = new SfSegmentedControl
                    {
                        VerticalOptions = LayoutOptions.Center,
                        CornerRadius = 4,
                        SegmentHeight = 32,
                        SegmentWidth = 40,
                        SelectedIndex = 2,
                        BorderThickness = 1.5,
                        Color = Color.Transparent,
                        FontSize = 18,
                        DisplayMode = SegmentDisplayMode.Text,

                        VisibleSegmentsCount = 2,

                    };


                    segmentedControl.SetDynamicResource(SfSegmentedControl.BorderColorProperty, "OnSurface_Disabled");
                    segmentedControl.SetDynamicResource(SfSegmentedControl.FontColorProperty, "OnSurface_Disabled");
                    segmentedControl.SetDynamicResource(SfSegmentedControl.SelectionTextColorProperty, "OnPrimary");


                    segmentedControl.SelectionIndicatorSettings = new SelectionIndicatorSettings();
                    segmentedControl.SelectionIndicatorSettings.SetDynamicResource(SelectionIndicatorSettings.ColorProperty, "Primary");

                    grid.Children.Add(segmentedControl, 1, 0);

                    stack.Children.Add(grid);


                    // Items are set after the control is in the grid. Their order, No, Yes, then
                    // empty, matches indexes 0, 1 and 2.
                    segmentedControl.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<SfSegmentItem>()
                    {
                        new SfSegmentItem() { Text = AppResources.No.ToUpper() },
                        new SfSegmentItem() { Text = AppResources.Yes.ToUpper() },
                        new SfSegmentItem() { Text = string.Empty },

                    };


                    // Only a short? value object, that is Primitive "smallint", is affected:
                    // indexes 0 and 1 set IsValid to true, and 2 sets it to false. Other
                    // primitives get no validity change from this handler.
                    segmentedControl.SelectionChanged += (sender, e) =>
                    {
                        if (validateable is ValidatableObject<short?> ssss)
                        {
                            ssss.IsValid = segmentedControl.SelectedIndex < 2;

                        }
                    };


                    // For smallint fields the rule list is replaced by exactly one rule:
                    // IsToggledRule when the field is mandatory, IsNotToggledRule otherwise. Value
                    // 2 matches the starting SelectedIndex.
                    if (validateable is ValidatableObject<short?> sss)
                    {
                        sss.Validations.Clear();
                        if (mandatory)

                            sss.Validations.Add(new IsToggledRule<short?> { ValidationMessage = AppResources.IsRequired });
                        else
                            sss.Validations.Add(new IsNotToggledRule<short?> { ValidationMessage = global::AlreRa.Forms.Resources.AppResources.ChoiceIsRequired });

                        sss.Value = 2;
                    }

                    Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                    {
                        // Segment 0 is No, 1 Yes, 2 unset: the index is the value.
                        segmentedControl.SetBinding(SfSegmentedControl.SelectedIndexProperty, $"AddIn[{key}].StringValue");
                        // This handler is attached after the binding and alongside the earlier
                        // SelectionChanged handler, so both run on each change. WatchField
                        // receives the same key as the bindings.
                        segmentedControl.SelectionChanged += (sender, e) => OnSelectionChange(validateable, e);
                        WatchField(key);
                    });

                    break;

                case "kstateprovince":
                    // Only the first of the zip code and province fields sets the marker. A
                    // province seen first sets 2; a province seen after a zip code leaves 1.
                    if (_zipCode_Province == 0)
                    {
                        _zipCode_Province = 2;
                    }

                    // Province is null unless the primitive produced a string value object.
                    Province = validateable as ValidatableObject<string>;

                    // Choices show their "description", and the converter maps the selection to a
                    // value.
                    choice = new ChoicePicker
                    {
                        Title = item.label,
                        Converter = new Code2DynamicObjectConverter(),
                        ChoicesBindingName = "description",
                    };

                    choice.SetDynamicResource(VisualElement.StyleProperty, "ChoicePicker_OnSurface");

                    // Clearing the picker clears the value; otherwise the value is the chosen
                    // province's code (the picker's SelectedValue).
                    choice.SelectedIndexChanged += (o, e) =>
                    {
                        if (((ChoicePicker)o).SelectedItem == null)
                        {
                            validateable.StringValue = null;
                            return;
                        }
                        if (validateable is ValidatableObject<string> vos)
                        {
                            vos.StringValue = ((ChoicePicker)o).SelectedValue;
                        }
                    };

                    // The trailing label uses the app's ICON style. Tapping the grid around it
                    // focuses the picker, and every picker below gets the same trailing view.
                    var label_ = new Xamarin.Forms.Label
                    {
                        Style = (Style)Syvatec.Forms.Syvatec.App.Resources["ICON"],
                        Text = '\ue5c5'.ToString(),
                        HorizontalOptions = LayoutOptions.End,
                        VerticalOptions = LayoutOptions.Center,
                    };
                    label_.SetDynamicResource(Xamarin.Forms.Label.TextColorProperty, "OnSurface_Inactive");

                    var grid_ = new Xamarin.Forms.Grid()
                    {
                        Padding = new Thickness(0, 0, 4, 0)
                    };

                    grid_.Children.Add(label_);

                    var tapGestureRecognizer = new Xamarin.Forms.TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += (s, e) =>
                    {
                        choice.Focus();
                    };
                    grid_.GestureRecognizers.Add(tapGestureRecognizer);

                    input = new SfTextInputLayout
                    {
                        InputView = choice,
                        TrailingView = grid_
                    };

                    // For pickers, a HasText change only validates when a value is present. The
                    // helper text is not touched here, so Required stays shown.
                    input.PropertyChanged += (object sender, PropertyChangedEventArgs e) =>
                    {
                        if (!e.PropertyName.Equals("HasText")) return;

                        Console.WriteLine($"validateable.StringValue {validateable.StringValue}");


                        if (!String.IsNullOrEmpty(validateable.StringValue))
                        {
                            var isvalid = validateable.Validate();
                        }
                    };

                    stack.Children.Add(input);

                    if (validateable.Mandatory)
                    {
                        input.HelperText = AppResources.Required;
                    }

                    input.SetDynamicResource(VisualElement.StyleProperty, "InputLayout_OnSurface");


                    Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                    {
                        // The choices come from Provinces. The shown text comes from the value
                        // object's Description, the selection follows StringValue, and the whole
                        // layout is visible only while HasProvinces is true.
                        choice.SetBinding(ChoicePicker.DataSourceProperty, "Provinces");
                        choice.SetBinding(ChoicePicker.TextProperty, $"AddIn[{key}].Description");
                        choice.SetBinding(ChoicePicker.SelectedValueProperty, $"AddIn[{key}].StringValue");
                        input.SetBinding(VisualElement.IsVisibleProperty, "HasProvinces");
                        BindInputLayout(input, key);
                        // A province picked by the user lists its cities.
                        choice.SelectedIndexChanged += (o, e) => { if (!Loading) SetProvince((choice.SelectedObject as jsonRecord)?.id); };
                    });

                    break;

                case "kcountry":

                    // Country is null unless the primitive produced a string value object.
                    Country = validateable as ValidatableObject<string>;
                    // The store's country is written before the picker is bound, so the
                    // SelectedValue binding starts on it. The write goes through AddIn[key], so on
                    // a duplicate key it reaches the object already stored there.
                    AddIn[key].StringValue = Syvatec.Forms.Services.SyvatecService.Connection.StoreCountry;


                    choice = new ChoicePicker
                    {
                        Title = item.label,
                        Converter = new Code2DynamicObjectConverter(),
                        ChoicesBindingName = "description"
                    };

                    choice.SetDynamicResource(VisualElement.StyleProperty, "ChoicePicker_OnSurface");

                    // Clearing the picker sets the value to null; a choice writes its code.
                    choice.SelectedIndexChanged += (o, e) =>
                    {
                        if (((ChoicePicker)o).SelectedItem == null)
                        {
                            validateable.StringValue = null;
                            return;
                        }

                        if (validateable is ValidatableObject<string> vos)
                        {
                            // The stored value is the chosen country's code (SelectedValue).
                            vos.StringValue = ((ChoicePicker)o).SelectedValue;
                        }
                    };

                    var label___ = new Xamarin.Forms.Label
                    {
                        Style = (Style)Syvatec.Forms.Syvatec.App.Resources["ICON"],
                        Text = '\ue5c5'.ToString(),
                        HorizontalOptions = LayoutOptions.End,
                        VerticalOptions = LayoutOptions.Center,
                    };
                    label___.SetDynamicResource(Xamarin.Forms.Label.TextColorProperty, "OnSurface_Inactive");

                    var grid___ = new Xamarin.Forms.Grid()
                    {
                        Padding = new Thickness(0, 0, 4, 0)
                    };

                    grid___.Children.Add(label___);

                    var tapGestureRecognizer__ = new Xamarin.Forms.TapGestureRecognizer();
                    tapGestureRecognizer__.Tapped += (s, e) =>
                    {
                        choice.Focus();
                    };
                    grid___.GestureRecognizers.Add(tapGestureRecognizer__);

                    input = new SfTextInputLayout
                    {
                        InputView = choice,
                        TrailingView = grid___
                    };

                    input.PropertyChanged += (object sender, PropertyChangedEventArgs e) =>
                    {
                        if (!e.PropertyName.Equals("HasText")) return;
                    };

                    // The country layout is added to the stack with the usual Required hint and
                    // style.
                    stack.Children.Add(input);

                    if (validateable.Mandatory)
                    {
                        input.HelperText = AppResources.Required;
                    }

                    input.SetDynamicResource(VisualElement.StyleProperty, "InputLayout_OnSurface");

                    Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                    {
                        // Unlike the province picker, the country layout has no visibility binding
                        // and is always shown.
                        choice.SetBinding(ChoicePicker.DataSourceProperty, "Countries");
                        choice.SetBinding(ChoicePicker.TextProperty, $"AddIn[{key}].Description");
                        choice.SetBinding(ChoicePicker.SelectedValueProperty, $"AddIn[{key}].StringValue");
                        BindInputLayout(input, key);
                        // A country picked by the user lists its provinces.
                        choice.SelectedIndexChanged += (o, e) => { if (!Loading) SetCountry((choice.SelectedObject as jsonRecord)?.id); };
                    });

                    break;

                case "tkzipcode":

                    // ZipCode is null unless the primitive produced a string value object.
                    ZipCode = validateable as ValidatableObject<string>;

                    // A zip code seen first sets the marker to 1. For example, with zip then
                    // province, this call sets 1 and the later province call leaves it at 1.
                    if (_zipCode_Province == 0)
                    {
                        _zipCode_Province = 1;
                    }

                    // A plain keyboard is used, so letters can be typed; the limit is item.Length.
                    var zipCodeEntry = new Entry()
                    {
                        Keyboard = Keyboard.Plain,
                        MaxLength = item.Length,
                        IsSpellCheckEnabled = false,
                        IsTextPredictionEnabled = false
                    };
                    zipCodeEntry.SetDynamicResource(VisualElement.StyleProperty, "Entry_OnSurface");

                    zipCodeEntry.Completed += _page.AddIn_Completed;
                    zipCodeEntry.Focused += _page.AddIn_Focused;

                    // The text binding below is OneWay, so typed text reaches StringValue only
                    // through this handler. An emptied entry sets the value to null.
                    zipCodeEntry.TextChanged += (sender, e) =>
                    {
                        ValidatableObject<string> zipCode;

                        if ((zipCode = (validateable as ValidatableObject<string>)) == null) return;

                        if (String.IsNullOrEmpty(e.NewTextValue))
                        {
                            zipCode.StringValue = null;
                        }
                        else
                        {
                            // Nothing is written when the stored value equals the typed text in
                            // upper case. For example, stored "AB1" with typed "ab1" or "AB1" is
                            // skipped, while stored "ab1" with typed "ab1" is written again.
                            if (zipCode.StringValue == e.NewTextValue.ToUpper()) return;

                            try
                            {

                                zipCode.StringValue = e.NewTextValue;

                            }
                            catch (Exception)
                            {
                            }
                        }

                    };

                    // The entry's layout keeps its own variable, because input is reassigned to
                    // the picker's layout below and both layouts are bound afterwards.
                    var entry_input = new SfTextInputLayout()
                    {
                        InputView = zipCodeEntry
                    };

                    // Validates only when a value is present, and leaves the helper text
                    // unchanged.
                    entry_input.PropertyChanged += (object sender, PropertyChangedEventArgs e) =>
                    {
                        if (!e.PropertyName.Equals("HasText")) return;

                        Console.WriteLine($"validateable.StringValue {validateable.StringValue}");


                        if (!String.IsNullOrEmpty(validateable.StringValue))
                        {
                            var isvalid = validateable.Validate();
                        }
                    };

                    stack.Children.Add(entry_input);

                    if (validateable.Mandatory)
                    {
                        entry_input.HelperText = AppResources.Required;
                    }

                    entry_input.SetDynamicResource(VisualElement.StyleProperty, "InputLayout_OnSurface");


                    // Zip code also gets a picker bound to the same validatable. Choosing an item
                    // overwrites the typed text with the item's code.
                    choice = new ChoicePicker
                    {
                        Title = item.label,
                        Converter = new Code2DynamicObjectConverter(),
                        ChoicesBindingName = "description"
                    };

                    choice.SetDynamicResource(VisualElement.StyleProperty, "ChoicePicker_OnSurface");

                    // A chosen zip code writes its code into the same value object the typed entry
                    // edits, and clearing the picker sets it to null.
                    choice.SelectedIndexChanged += (o, e) =>
                    {
                        if (((ChoicePicker)o).SelectedItem == null)
                        {
                            validateable.StringValue = null;
                            return;
                        }

                        if (validateable is ValidatableObject<string> vos)
                        {
                            vos.StringValue = ((ChoicePicker)o).SelectedValue;

                        }
                    };

                    var label_choice = new Xamarin.Forms.Label
                    {
                        Style = (Style)Syvatec.Forms.Syvatec.App.Resources["ICON"],
                        Text = '\ue5c5'.ToString(),
                        HorizontalOptions = LayoutOptions.End,
                        VerticalOptions = LayoutOptions.Center,
                    };
                    label_choice.SetDynamicResource(Xamarin.Forms.Label.TextColorProperty, "OnSurface_Inactive");

                    var grid_choice = new Xamarin.Forms.Grid()
                    {
                        Padding = new Thickness(0, 0, 4, 0)
                    };

                    grid_choice.Children.Add(label_choice);

                    var tapGestureRecognizer_choice = new Xamarin.Forms.TapGestureRecognizer();
                    tapGestureRecognizer_choice.Tapped += (s, e) =>
                    {
                        choice.Focus();
                    };
                    grid_choice.GestureRecognizers.Add(tapGestureRecognizer_choice);

                    input = new SfTextInputLayout
                    {
                        InputView = choice,
                        TrailingView = grid_choice
                    };

                    // Same validate-when-filled handling as the entry layout above.
                    input.PropertyChanged += (object sender, PropertyChangedEventArgs e) =>
                    {
                        if (!e.PropertyName.Equals("HasText")) return;

                        Console.WriteLine($"validateable.StringValue {validateable.StringValue}");


                        if (!String.IsNullOrEmpty(validateable.StringValue))
                        {
                            var isvalid = validateable.Validate();
                        }
                    };

                    stack.Children.Add(input);

                    if (validateable.Mandatory)
                    {
                        input.HelperText = AppResources.Required;
                    }

                    Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                    {
                        // The typed zip code shows while the city has no zip codes, else the picker of its zip codes.
                        zipCodeEntry.SetBinding(Entry.TextProperty, $"AddIn[{key}].StringValue", BindingMode.OneWay);
                        // The entry layout and the picker layout are bound to the same key.
                        // NoZipCodes and HasZipCodes decide which one is shown, and the picker's
                        // layout gets BindInputLayout with false.
                        entry_input.SetBinding(VisualElement.IsVisibleProperty, "NoZipCodes");
                        BindInputLayout(entry_input, key);
                        choice.SetBinding(ChoicePicker.DataSourceProperty, "ZipCodes");
                        choice.SetBinding(ChoicePicker.TextProperty, $"AddIn[{key}].Description");
                        choice.SetBinding(ChoicePicker.SelectedValueProperty, $"AddIn[{key}].StringValue");
                        input.SetBinding(VisualElement.IsVisibleProperty, "HasZipCodes");
                        BindInputLayout(input, key, false);
                    });

                    break;

                case "tkcity":

                    // City is null unless the primitive produced a string value object.
                    City = validateable as ValidatableObject<string>;


                    choice = new ChoicePicker
                    {
                        Title = item.label,
                        Converter = new Code2DynamicObjectConverter(),
                        ChoicesBindingName = "description"
                    };

                    choice.SetDynamicResource(VisualElement.StyleProperty, "ChoicePicker_OnSurface");

                    // Clearing the city picker sets the value to null; a choice writes the city's
                    // code.
                    choice.SelectedIndexChanged += (o, e) =>
                    {
                        if (((ChoicePicker)o).SelectedItem == null)
                        {
                            validateable.StringValue = null;
                            return;
                        }

                        if (validateable is ValidatableObject<string> vos)
                        {
                            vos.StringValue = ((ChoicePicker)o).SelectedValue;

                        }
                    };

                    var label_choice_zpc = new Xamarin.Forms.Label
                    {
                        Style = (Style)Syvatec.Forms.Syvatec.App.Resources["ICON"],
                        Text = '\ue5c5'.ToString(),
                        HorizontalOptions = LayoutOptions.End,
                        VerticalOptions = LayoutOptions.Center,
                    };
                    label_choice_zpc.SetDynamicResource(Xamarin.Forms.Label.TextColorProperty, "OnSurface_Inactive");

                    var grid_choice_zpc = new Xamarin.Forms.Grid()
                    {
                        Padding = new Thickness(0, 0, 4, 0)
                    };

                    grid_choice_zpc.Children.Add(label_choice_zpc);

                    var tapGestureRecognizer_choice_zpc = new Xamarin.Forms.TapGestureRecognizer();
                    tapGestureRecognizer_choice_zpc.Tapped += (s, e) =>
                    {
                        choice.Focus();
                    };
                    grid_choice_zpc.GestureRecognizers.Add(tapGestureRecognizer_choice_zpc);

                    input = new SfTextInputLayout
                    {
                        InputView = choice,
                        TrailingView = grid_choice_zpc
                    };

                    // Validates only when a value is present, and keeps the Required hint.
                    input.PropertyChanged += (object sender, PropertyChangedEventArgs e) =>
                    {
                        if (!e.PropertyName.Equals("HasText")) return;

                        Console.WriteLine($"validateable.StringValue {validateable.StringValue}");


                        if (!String.IsNullOrEmpty(validateable.StringValue))
                        {
                            var isvalid = validateable.Validate();
                        }
                    };

                    stack.Children.Add(input);

                    if (validateable.Mandatory)
                    {
                        input.HelperText = AppResources.Required;
                    }

                    input.SetDynamicResource(VisualElement.StyleProperty, "InputLayout_OnSurface");



                    // This city entry is bound to the same validatable (below), for a province
                    // without cities.
                    var entry_input_zip = new Entry()
                    {
                        Keyboard = Keyboard.Plain,
                        MaxLength = item.Length,
                        IsSpellCheckEnabled = false,
                        IsTextPredictionEnabled = false
                    };
                    entry_input_zip.SetDynamicResource(VisualElement.StyleProperty, "Entry_OnSurface");

                    entry_input_zip.Completed += _page.AddIn_Completed;
                    entry_input_zip.Focused += _page.AddIn_Focused;

                    // All switch sections share one scope, so this reuses the entry_input variable
                    // declared in the zip code section. It is assigned afresh here, before any
                    // use.
                    entry_input = new SfTextInputLayout()
                    {
                        InputView = entry_input_zip
                    };

                    // Same validate-when-filled handling for the typed city.
                    entry_input.PropertyChanged += (object sender, PropertyChangedEventArgs e) =>
                    {
                        if (!e.PropertyName.Equals("HasText")) return;

                        Console.WriteLine($"validateable.StringValue {validateable.StringValue}");


                        if (!String.IsNullOrEmpty(validateable.StringValue))
                        {
                            var isvalid = validateable.Validate();
                        }
                    };

                    stack.Children.Add(entry_input);

                    if (validateable.Mandatory)
                    {
                        entry_input.HelperText = AppResources.Required;
                    }

                    entry_input.SetDynamicResource(VisualElement.StyleProperty, "InputLayout_OnSurface");

                    Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                    {
                        // The city choices come from Cities, and the picker layout is visible only
                        // while HasCities is true.
                        choice.SetBinding(ChoicePicker.DataSourceProperty, "Cities");
                        choice.SetBinding(ChoicePicker.TextProperty, $"AddIn[{key}].Description");
                        choice.SetBinding(ChoicePicker.SelectedValueProperty, $"AddIn[{key}].StringValue");
                        input.SetBinding(VisualElement.IsVisibleProperty, "HasCities");
                        BindInputLayout(input, key);
                        // A city picked by the user lists its zip codes.
                        choice.SelectedIndexChanged += (o, e) => OnProvinceSelected(choice.SelectedObject, () => Validate(true));
                        // The city is typed when the province has no cities.
                        entry_input_zip.SetBinding(Entry.TextProperty, $"AddIn[{key}].StringValue");
                        // The typed-city layout shows while NoCities is true. As with the zip
                        // code, the second layout bound to the same key gets BindInputLayout with
                        // false, here the entry rather than the picker.
                        entry_input.SetBinding(VisualElement.IsVisibleProperty, "NoCities");
                        BindInputLayout(entry_input, key, false);
                    });

                    break;

                default:
                    // The remaining types split by prefix: "tk" gives an item picker or a plain
                    // entry, and "k" gives a picker over a Setup list. Any other type builds no
                    // control, yet its value object stays registered and its summary row is still
                    // added.
                    if (item.Type.ToLower().StartsWith("tk"))
                    {
                        // A non-empty items array gives a picker; a null or empty one falls
                        // through to the plain entry.
                        if (item.items != null && item.items.Length > 0)
                        {
                            // List "true" makes the picker both extended and multi choice. Items
                            // are sorted by label, so every stored position refers to the sorted
                            // order, not the order of item.items.
                            choice = new ChoicePicker
                            {
                                Title = item.label,
                                ExtendedPicker = item.List == "true",
                                MultiChoice = item.List == "true",
                                Converter = new Code2DynamicObjectConverter(),
                                ChoicesBindingName = "label",
                                DataSource = item.items.OrderBy(i => i.label).ToList()

                            };

                            choice.SetDynamicResource(VisualElement.StyleProperty, "ChoicePicker_OnSurface");

                            choice.SelectedIndexChanged += (o, e) =>
                            {
                                ChoicePicker picker;

                                // A cleared selection empties the value for both single and multi
                                // choice.
                                if (((ChoicePicker)o).SelectedItem == null)
                                {
                                    validateable.StringValue = null;
                                    return;
                                }

                                // multi

                                if ((picker = (o as ChoicePicker)) != null && picker.MultiChoice)
                                {
                                    int index = 0;
                                    bool first = true;

                                    // The field's own items (DataSource is their sorted list)
                                    // picked in the popup; the value is made afresh from them.
                                    var items = picker.DataSource;
                                    // When SelectedObjects is null, the single SelectedObject
                                    // stands in as a one-element list.
                                    var datas = picker.SelectedObjects ?? new[] { picker.SelectedObject };
                                    validateable.StringValue = null;

                                    foreach (var data in datas)
                                    {
                                        // The position of the picked item in the list. No match
                                        // gives -1 + 1 = 0.
                                        index = items.IndexOf(data) + 1;
                                        // Each position is padded with zeros and joined with
                                        // commas. For example, positions 3 and 12 give
                                        // "0003,0012", on the condition that
                                        // RemoveCharactersFromEnd(5) leaves four digits.
                                        validateable.StringValue = string.Format("{0}{1}{2}", validateable.StringValue, first ? "" : ",", String.Format("0000{0}", index).RemoveCharactersFromEnd(5));
                                        // After the first position each later one is preceded by a
                                        // comma, so the value never starts with a comma.
                                        first = false;

                                    }
                                    return;
                                }

                                // Single choice stores the 1-based position in the sorted list,
                                // for example the third item gives "3".
                                validateable.StringValue = (picker.SelectedIndex + 1).ToString();
                            };


                            var label_choice_e = new Xamarin.Forms.Label
                            {
                                Style = (Style)Syvatec.Forms.Syvatec.App.Resources["ICON"],
                                Text = '\ue5c5'.ToString(),
                                HorizontalOptions = LayoutOptions.End,
                                VerticalOptions = LayoutOptions.Center,
                            };
                            label_choice_e.SetDynamicResource(Xamarin.Forms.Label.TextColorProperty, "OnSurface_Inactive");

                            var grid_choice_e = new Xamarin.Forms.Grid()
                            {
                                Padding = new Thickness(0, 0, 4, 0)
                            };

                            grid_choice_e.Children.Add(label_choice_e);

                            var tapGestureRecognizer_choice_e = new Xamarin.Forms.TapGestureRecognizer();
                            tapGestureRecognizer_choice_e.Tapped += (s, e) =>
                            {
                                choice.Focus();
                            };
                            grid_choice_e.GestureRecognizers.Add(tapGestureRecognizer_choice_e);

                            input = new SfTextInputLayout
                            {
                                InputView = choice,
                                TrailingView = grid_choice_e
                            };

                            input.PropertyChanged += (object sender, PropertyChangedEventArgs e) =>
                            {
                                if (!e.PropertyName.Equals("HasText")) return;

                                if (!String.IsNullOrEmpty(validateable.StringValue))
                                {
                                    var isvalid = validateable.Validate();
                                }
                            };

                            stack.Children.Add(input);

                            if (validateable.Mandatory)
                            {
                                input.HelperText = AppResources.Required;
                            }

                            input.SetDynamicResource(VisualElement.StyleProperty, "InputLayout_OnSurface");

                            Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                            {
                                // DataSource was set directly when the picker was built, so only
                                // the text and, for single choice, the selection are bound.
                                choice.SetBinding(ChoicePicker.TextProperty, $"AddIn[{key}].Description");
                                // The stored position selects the item again (an edit, a cleared form);
                                // the choices' values are the same 1-based positions the handler above writes.
                                if (!choice.MultiChoice) choice.SetBinding(ChoicePicker.SelectedValueProperty, $"AddIn[{key}].StringValue");
                                BindInputLayout(input, key);
                            });

                        }
                        else
                        {
                            // The fallback entry takes the keyboard and length from the primitive:
                            // for example, "int" gives a numeric keyboard and 9 characters, and a
                            // string with no length gives 255.
                            var entry_e = new Entry()
                            {
                                Keyboard = keyboard,
                                MaxLength = item.Length,
                                IsSpellCheckEnabled = false,
                                IsTextPredictionEnabled = false
                            };


                            entry_e.SetDynamicResource(VisualElement.StyleProperty, "Entry_OnSurface");

                            entry_e.Completed += _page.AddIn_Completed;
                            entry_e.Focused += _page.AddIn_Focused;

                            input = new SfTextInputLayout()
                            {
                                InputView = entry_e
                            };

                            // Validates only when a value is present, and leaves the helper text
                            // unchanged.
                            input.PropertyChanged += (object sender, PropertyChangedEventArgs e) =>
                            {
                                if (!e.PropertyName.Equals("HasText")) return;

                                if (!String.IsNullOrEmpty(validateable.StringValue))
                                {
                                    var isvalid = validateable.Validate();
                                }
                            };

                            stack.Children.Add(input);

                            if (validateable.Mandatory)
                            {
                                input.HelperText = AppResources.Required;
                            }

                            input.SetDynamicResource(VisualElement.StyleProperty, "InputLayout_OnSurface");

                            Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                            {
                                // The Text binding is two-way by default, so typing writes
                                // StringValue directly.
                                entry_e.SetBinding(Entry.TextProperty, $"AddIn[{key}].StringValue");
                                BindInputLayout(input, key);
                            });

                        }
                    }
                    else if (item.Type.ToLower().StartsWith("k"))
                    {
                        // The prefix letter is dropped and the case is kept, for example Type
                        // "kAbc" looks up "Abc" in Setup.setup. A missing key, or a value that is
                        // not a DynamicObject array, leaves DataSource null.
                        var on = item.Type.Substring(1);

                        choice = new ChoicePicker
                        {
                            Title = item.label,
                            ExtendedPicker = item.List == "true",
                            MultiChoice = item.List == "true",
                            Converter = new Code2DynamicObjectConverter(),
                            ChoicesBindingName = "Items[description]",
                            DataSource = Setup.setup.ContainsKey(on) ? Setup.setup[on] as DynamicObject[] : null
                        };

                        choice.SetDynamicResource(VisualElement.StyleProperty, "ChoicePicker_OnSurface");

                        // Clearing the picker empties the value. Multi choice builds a list of
                        // padded ids, and single choice stores a field of the chosen row.
                        choice.SelectedIndexChanged += (o, e) =>
                        {
                            ChoicePicker picker;

                            if (((ChoicePicker)o).SelectedItem == null)
                            {
                                validateable.StringValue = null;
                                return;
                            }

                            if ((picker = (o as ChoicePicker)) != null && picker.MultiChoice)
                            {
                                int index = 0;
                                bool first = true;

                                var items = (DynamicObject[])picker.DataSource;
                                // The picked rows are the picker's objects (its SelectedItem is only a
                                // label); the value is made afresh from them.
                                var datas = (picker.SelectedObjects ?? new[] { picker.SelectedObject }).OfType<DynamicObject>().ToArray();
                                // The value is reset before the loop, so each change rebuilds the
                                // whole list rather than appending to an earlier one.
                                validateable.StringValue = null;

                                foreach (var data in datas)
                                {
                                    // Multi choice stores the "id" of each item, padded and joined
                                    // with commas.
                                    index = Convert.ToInt32(data["id"]);

                                    validateable.StringValue = string.Format("{0}{1}{2}", validateable.StringValue, first ? "" : ",", String.Format("0000{0}", index).RemoveCharactersFromEnd(5));
                                    // As in the item picker, only the first id has no comma in
                                    // front of it.
                                    first = false;
                                }
                            }
                            else
                            {
                                // Single choice stores the chosen row's "preselected" entry as
                                // text. A row without it, or a selected object that is not a
                                // DynamicObject, gives null.
                                validateable.StringValue = (((ChoicePicker)o).SelectedObject as DynamicObject)?["preselected"]?.ToString();
                            }
                        };


                        var label_choice_k = new Xamarin.Forms.Label
                        {
                            Style = (Style)Syvatec.Forms.Syvatec.App.Resources["ICON"],
                            Text = '\ue5c5'.ToString(),
                            HorizontalOptions = LayoutOptions.End,
                            VerticalOptions = LayoutOptions.Center,
                        };
                        label_choice_k.SetDynamicResource(Xamarin.Forms.Label.TextColorProperty, "OnSurface_Inactive");

                        var grid_choice_k = new Xamarin.Forms.Grid()
                        {
                            Padding = new Thickness(0, 0, 4, 0)
                        };

                        grid_choice_k.Children.Add(label_choice_k);

                        var tapGestureRecognizer_choice_k = new Xamarin.Forms.TapGestureRecognizer();
                        tapGestureRecognizer_choice_k.Tapped += (s, e) =>
                        {
                            choice.Focus();
                        };
                        grid_choice_k.GestureRecognizers.Add(tapGestureRecognizer_choice_k);

                        input = new SfTextInputLayout
                        {
                            InputView = choice,
                            TrailingView = grid_choice_k
                        };

                        // Validates only when a value is present, and leaves the helper text
                        // unchanged.
                        input.PropertyChanged += (object sender, PropertyChangedEventArgs e) =>
                        {
                            if (!e.PropertyName.Equals("HasText")) return;

                            if (!String.IsNullOrEmpty(validateable.StringValue))
                            {
                                var isvalid = validateable.Validate();
                            }
                        };

                        stack.Children.Add(input);

                        if (validateable.Mandatory)
                        {
                            input.HelperText = AppResources.Required;
                        }

                        input.SetDynamicResource(VisualElement.StyleProperty, "InputLayout_OnSurface");

                        Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                        {
                            // Only the text is bound here. No SelectedValue binding exists, so a
                            // stored value does not select a row again through a binding, and the
                            // choices come from Setup rather than from a bound source.
                            choice.SetBinding(ChoicePicker.TextProperty, $"AddIn[{key}].Description");
                            BindInputLayout(input, key);
                        });

                    }
                    break;

            }


            // Every call ends here, so each field gets a summary row keyed like its AddIn entry,
            // including yes/no fields and types that built no control.
            CreateSummaryItem(summary, item.name, item.label, key);




        }
    }
}
