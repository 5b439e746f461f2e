using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.ProgressBar;
using Syncfusion.XForms.TextInputLayout;
using Syvatec.Forms.ValidationRules;
using Syvatec.Forms.ViewModels;
using AlreRa.Forms.Models;
using Xamarin.Forms;

namespace AlreRa.Forms.ViewModels
{
    public partial class CustomerDataCaptureViewModel : BaseViewModel
    {
        /// <summary>
        /// The CDC setup of the add-in (AlreRa.Setup), read by the step builders.
        /// </summary>
        private static jsonGetcdcsetup Setup => AlreRa.Setup;

        /// <summary>
        /// Builds the page of one enrollment section: a field per section property (AddDynamicField,
        /// which also fills the section's summary group, summaries[step.Index]), the Next button and
        /// the bottom spacer, in a ScrollView for row 1 of the page's grid, kept in step.ScrollView.
        /// The fields find the e-mail and phone by their Type, so the two field names are not needed
        /// here; the caller puts the ScrollView into the layout.
        /// </summary>
        private void CreateStepPages(Grid layout, StepItem step, List<StackLayout> summaries, ConcurrentDictionary<string, ValidatableObject<string>> emailOrPhoneMandatory,
            string EMail_FieldName, string Mobile_FieldName, ref int _zipCode_Province)
        {
            var stack = new StackLayout
            {
                Margin = new Thickness(16, 0, 16, 0),
                Padding = new Thickness(0),
                Spacing = 8
            };

            foreach (jsonProperty item in step.Section.properties ?? new jsonProperty[0])
            {
                AddDynamicField(step, summaries[step.Index], stack, item, step.Index, emailOrPhoneMandatory, ref _zipCode_Province);
            }

            var button = new SfButton
            {
                Text = Syvatec.Forms.Resources.AppResources.Next.ToUpper(),
                HorizontalOptions = LayoutOptions.End
            };
            button.SetDynamicResource(VisualElement.StyleProperty, "CONTAINED");
            // Next checks the step's fields first: a required field left empty (or any field in
            // error) keeps the step, with its message shown.
            button.Clicked += async (s, e) =>
            {
                if (await Validate(true))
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
            Grid.SetRow(scrollView, 1);
            step.ScrollView = scrollView;
        }

        /// <summary>
        /// Binds an input layout to its field of AddIn (hint, error text and error state, as on the
        /// join page) and, with watch, re-checks the step on screen whenever the field's value
        /// changes, so Next follows what is typed or picked; nothing is checked while the form is
        /// being filled. A field shown by two layouts (zip code, city) is watched once.
        /// </summary>
        private void BindInputLayout(SfTextInputLayout input, string key, bool watch = true)
        {
            input.SetBinding(SfTextInputLayout.HintProperty, $"AddIn[{key}].Label");
            input.SetBinding(SfTextInputLayout.ErrorTextProperty, $"AddIn[{key}].Error");
            input.SetBinding(SfTextInputLayout.HasErrorProperty, $"AddIn[{key}].HasError");
            if (watch)
                WatchField(key);
        }

        /// <summary>
        /// Re-checks the step on screen whenever the field's value changes (not while the form is
        /// being filled).
        /// </summary>
        private void WatchField(string key)
        {
            if (AddIn[key] is INotifyPropertyChanged field)
                field.PropertyChanged += async (s, e) =>
                {
                    if (e.PropertyName == nameof(IValidatableObject.StringValue) && !Loading)
                        await Validate(true);
                };
        }

        /// <summary>
        /// Whether no field of the current step shows an error from its last validation.
        /// </summary>
        private bool Validation => CurrentStep?.ValidatableAddIn.All(v => !v.HasError) ?? false;

        /// <summary>
        /// Whether the current step counts as validated (the join step's Next is bound to it).
        /// </summary>
        private bool NextEnabled
        {
            get => CurrentStep?.Validated ?? false;
            set
            {
                if (CurrentStep != null)
                    CurrentStep.Validated = value;
            }
        }

        /// <summary>
        /// Brings the password input in line with its value: the typed text, the error text and the
        /// error state of the validatable.
        /// </summary>
        private void CompletePassword(SfTextInputLayout input, ValidatableObject<string> password)
        {
            if (input == null || password == null)
                return;
            if (input.InputView is Entry entry)
                entry.Text = password.StringValue;
            input.ErrorText = password.Error;
            input.HasError = password.HasError;
        }

        /// <summary>
        /// Sizes the password area: the layout gets the height (0 or less: as its content needs) and
        /// its strength bars the bar height (0 or less hides them).
        /// </summary>
        private void SetHeightProgressbar(StackLayout layout, double height, double barHeight = 4)
        {
            layout.HeightRequest = height > 0 ? height : -1;
            foreach (var bar in layout.Children.OfType<Grid>().SelectMany(g => g.Children).OfType<SfLinearProgressBar>())
            {
                bar.IsVisible = barHeight > 0;
                if (barHeight > 0)
                    bar.HeightRequest = barHeight;
            }
        }
    }
}
