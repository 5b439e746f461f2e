/*
 * Represents one step in a multi-step flow owned by an IViewModelSteps. Each step tracks whether
 * it is selected, validated and enabled, and picks its text color from app resources according to
 * that state. Index and ViewModel must be set before Validated is assigned or NoLast is read,
 * because both index into ViewModel.Steps.
 */
using System.Collections.Generic;
using Syvatec.Forms;
using Syvatec.Forms.ValidationRules;
using Xamarin.Forms;

namespace Syvatec.Forms.ViewModels
{
    public class StepItem : BaseViewModel
    {
        private bool selected;
        private bool validated;
        private bool isEnabled;

        public bool Selected 
        {
            get => selected;

            set
            {
                SetProperty( ref selected, value );

                OnPropertyChanged( nameof(TextColor) );
            }
        }

        /// <summary>
        /// Because equality is not checked, assigning the same value still re-runs the enablement
        /// logic below.
        /// </summary>
        [PropertyChanged.DoNotCheckEquality]
        public bool Validated
        {
            get => validated;

            set
            {
                SetProperty( ref validated, value );

                OnPropertyChanged( nameof(NoValidated) );

                // The first step, or a step whose predecessor is validated, is always enabled.
                // Otherwise the step is enabled only by its own validation. For example, a step at
                // Index 2 with Steps[1] unvalidated and value false is disabled.
                if( !NoFirst || ViewModel.Steps[Index - 1].Validated )
                {
                    IsEnabled = true;
                }
                else
                {
                    IsEnabled = value;
                }
            }
        }

        public bool NoValidated => !validated;

        public List<IValidatableObject> ValidatableAddIn { get; } = new List<IValidatableObject>();

        public int Index { get; set; }

        /// <summary>
        /// Gives a one-based label, so Index 0 shows "1".
        /// </summary>
        public string IndexAsString => ( Index + 1 ).ToString();

        public bool NoFirst => Index > 0;

        public bool NoLast => Index < ViewModel.Steps.Count - 1;

        public IViewModelSteps ViewModel { get; set; }

        public bool IsEnabled
        {
            get => isEnabled;

            set
            {
                SetProperty( ref isEnabled, value );

                OnPropertyChanged( nameof(TextColor) );
            }
        }

        public Color TextColor
        {
            get
            {
                // Disabled takes precedence over selection, so a selected but disabled step still
                // uses the disabled color.
                if( !isEnabled )
                    return (Color)Syvatec.App.Resources[ "OnSurfacePrimary_Disabled" ];

                if( !Selected )
                    return (Color)Syvatec.App.Resources[ "OnSurfacePrimary_Inactive" ];

                return (Color)Syvatec.App.Resources[ "OnSurfacePrimary" ];
            }
        }
    }
}
