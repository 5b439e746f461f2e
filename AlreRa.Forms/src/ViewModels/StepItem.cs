/*
 * Represents one step of a multi-step customer data capture flow that belongs to a
 * CustomerDataCaptureViewModel, holding the step's flags, section, scroll view and validators.
 * Several properties are computed from the owning view model, so ViewModel must be set before they
 * are read, and setters raise notifications for the computed properties they affect.
 */
using System;
using System.Collections.Generic;
using Syvatec.Forms;
using Syvatec.Forms.ValidationRules;
using Syvatec.Forms.ViewModels;
using AlreRa.Forms.Models;
using Xamarin.Forms;

// ReSharper disable once CheckNamespace
namespace AlreRa.Forms.ViewModels
{
    public class StepItem : BaseViewModel
    {
        private bool selected;

        public bool Selected
        {
            get => selected;
            set
            {
                SetProperty(ref selected, value);
                OnPropertyChanged(nameof(TextColor));
            }
        }

        private bool validated;

        public bool Validated
        {
            get => validated;
            set
            {
                SetProperty(ref validated, value);
                OnPropertyChanged(nameof(NoValidated));
            }
        }

        public bool NoValidated => !validated;

        public int Index { get; set; }

        /// <summary>
        /// The displayed position comes from the owner's GetStepItemPos for this Index rather than
        /// from Index itself.
        /// </summary>
        public string IndexAsString => ViewModel.GetStepItemPos(Index).ToString();

        /// <summary>
        /// With a LastStepIndex of 3, index 0 has NoFirst false and index 3 has NoLast false.
        /// </summary>
        public bool NoFirst => Index > 0;

        public bool NoLast => Index < ViewModel.LastStepIndex;

        public List<IValidatableObject> ValidatableAddIn { get; private set; } = new List<IValidatableObject>();

        public CustomerDataCaptureViewModel ViewModel { get; set; }

        private bool isEnabled;

        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                SetProperty(ref isEnabled, value);
                OnPropertyChanged(nameof(TextColor));
            }
        }

        /// <summary>
        /// A disabled step always takes the disabled colour; an enabled step uses
        /// OnSurfacePrimary_Active when it is not selected and OnSurfacePrimary when it is, each
        /// read from the app resources by key.
        /// </summary>
        public Color TextColor
        {
            get
            {
                if (!isEnabled)
                {
                    return (Color)Syvatec.Forms.Syvatec.App.Resources["OnSurfacePrimary_Disabled"];
                }

                if (!Selected)
                {
                    return (Color)Syvatec.Forms.Syvatec.App.Resources["OnSurfacePrimary_Active"];
                }
                
                return (Color)Syvatec.Forms.Syvatec.App.Resources["OnSurfacePrimary"];
            }
        }

        public jsonSection Section { get; set; }

        public ScrollView ScrollView { get; set; }

        public Func<System.Threading.Tasks.Task> OnAppearing { get; set; }

        /// <summary>
        /// Awaits the optional OnAppearing callback to completion before making this step the
        /// owner's CurrentStep.
        /// </summary>
        public async System.Threading.Tasks.Task SetCurrent()
        {
            if (OnAppearing != null)
            {
                await OnAppearing?.Invoke();
            }

            ViewModel.CurrentStep = this;
        }

        /// <summary>
        /// Drops the validators and the owner reference, after which the properties computed from
        /// ViewModel cannot be read.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            ValidatableAddIn?.Clear();
            ValidatableAddIn = null;

            ViewModel = null;

            base.Dispose(disposing);
        }

        public void Clear()
        {
            Validated = false;
            IsEnabled = false;
            IsVisible = false;
            Selected = false;
            // NoLast and IndexAsString depend on the owner rather than on the values reset here,
            // so they are raised explicitly.
            OnPropertyChanged(nameof(NoLast));
            OnPropertyChanged(nameof(IndexAsString));
        }

        private bool hideOnUpdating;

        /// <summary>
        /// When HideOnUpdatingFunc is set, its result takes over and any value stored through the
        /// setter is ignored.
        /// </summary>
        public bool HideOnUpdating
        {
            get
            {
                if (HideOnUpdatingFunc != null)
                {
                    return HideOnUpdatingFunc.Invoke();
                }

                return hideOnUpdating;
            }
            set => hideOnUpdating = value;
        }
        
        public Func<bool> HideOnUpdatingFunc { get; set; }
    }
}
