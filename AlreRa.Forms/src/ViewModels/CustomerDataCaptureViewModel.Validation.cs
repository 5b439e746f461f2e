/*
 * Validates the steps of a multi-step customer data capture form and handles the UI events that
 * feed that validation: province selection, signature changes, the consent document and yes/no
 * selection changes. Validate checks either the current step or every step up to LastEnabledStep.
 * It runs each step's validatable items, and a step's stored Validated flag also depends on the
 * nearest earlier step that counts. Most handlers return early while Loading is set.
 * ShowRegDeclaration sets loading before pushing PdfViewerPage modally, and OnConsentClosed pops
 * it and clears loading, so a second request is ignored until the consent page closes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Syvatec.Forms;
using Syvatec.Forms.Models;
using Syvatec.Forms.ValidationRules;
using Syvatec.Forms.ViewModels;
using AlreRa.Forms.Helpers;
using AlreRa.Forms.Models;
using AlreRa.Forms.Views;
using Xamarin.Forms;

namespace AlreRa.Forms.ViewModels
{
    public partial class CustomerDataCaptureViewModel : BaseViewModel
    {
        /// <summary>
        /// Returns false when there is no current step. With currentOnly the result is the current
        /// step's own validity, while its stored Validated flag also needs the earlier step;
        /// otherwise every step up to LastEnabledStep is checked and combined into Validated.
        /// </summary>
        public override async Task<bool> Validate(bool currentOnly = true)
        {
            if (currentStep is not null)
            {
                if (currentOnly)
                {
                    var currentIndex = currentStep.Index;

                    // A step's Index is used both as its number and as its position in Steps. When
                    // updating, the predecessor is the last earlier step not hidden on updating,
                    // so with steps 0 to 4, step 2 hidden and current step 3, it is step 1;
                    // otherwise it is simply the index minus one.
                    var lastvalidstepIndex = UpdatingData ? Steps.Where(i => i.Index < currentStep.Index && !i.HideOnUpdating).LastOrDefault()?.Index
: currentIndex - 1;

                    if (lastvalidstepIndex is null)
                    {
                        lastvalidstepIndex = 0;
                    }

                    var validity = true;
                    // Province is taken out of the loop and validated on its own only when
                    // HasProvinces is true, so a step holding the province field does not fail on
                    // it when no provinces are offered.
                    if (Province is not null && Steps[currentIndex].ValidatableAddIn.Contains(Province))
                    {
                        foreach (var validateable_reading in Steps[currentIndex].ValidatableAddIn.Except(new IValidatableObject[] { Province }))
                        {
                            // The non-short-circuit & keeps validating every remaining item after
                            // one has failed.
                            validity = validity & await validateable_reading.Validate();
                        }
                        if (Province is not null && HasProvinces)
                            validity = validity & await Province.Validate();
                    }
                    else
                    {
                        foreach (var validateable_reading in Steps[currentIndex].ValidatableAddIn)
                        {
                            validity = validity & await validateable_reading.Validate();
                        }
                    }

                    // The first step has no predecessor, so only its own answers count.
                    if (currentIndex == 0)
                    {
                        Steps[currentIndex].Validated = validity;
                    }
                    else
                    {
                        // A step is valid only if its own answers pass and the nearest earlier
                        // counted step is valid, so one failure carries forward to every later
                        // step. When the lookup found nothing it was set to 0; this branch runs
                        // only for a non-first step, so that can arise only when updating with
                        // every earlier step hidden.
                        Steps[currentIndex].Validated = Steps[lastvalidstepIndex ?? 0].Validated && validity;
                    }


                    return validity;
                }
                else
                {
                    // Validated starts true and is cleared by any visited step whose own answers
                    // fail.
                    Validated = true;
                    for (int i = 0; i <= LastEnabledStep; i++)
                    {
                        // Steps hidden while updating are skipped and keep whatever Validated flag
                        // they already had.
                        if (UpdatingData is true && Steps[i].HideOnUpdating)
                        {
                            continue;
                        }

                        var lastvalidstepIndex = UpdatingData ? Steps.Where(j => j.Index < i && !j.HideOnUpdating).LastOrDefault()?.Index
                    : i - 1;

                        if (lastvalidstepIndex is null)
                        {
                            lastvalidstepIndex = 0;
                        }

                        var validity = true;
                        if (Province is not null && Steps[i].ValidatableAddIn.Contains(Province))
                        {
                            foreach (var validateable_reading in Steps[i].ValidatableAddIn.Except(new IValidatableObject[] { Province }))
                            {
                                validity = validity & await validateable_reading.Validate();
                            }
                            if (Province is not null && HasProvinces)
                                validity = validity & await Province.Validate();
                        }
                        else
                        {
                            foreach (var validateable_reading in Steps[i].ValidatableAddIn)
                            {
                                validity = validity & await validateable_reading.Validate();
                            }
                        }

                        if (i == 0)
                        {
                            Steps[i].Validated = validity;
                        }
                        else
                        {
                            Steps[i].Validated = Steps[lastvalidstepIndex ?? 0].Validated && validity;
                        }

                        Validated = Validated && validity;
                    }

                    return Validated;
                }
            }

            return false;
        }

        /// <summary>
        /// Ignores selections made while loading or cleared to null. If the selection is not a
        /// jsonRecord, SetCity receives a null id.
        /// </summary>
        private async void OnProvinceSelected(object selectedObject, Func<Task> afterSelection)
        {
            if (Loading)
            {
                return;
            }

            if (selectedObject == null)
            {
                return;
            }

            // When the zip code is entered before the province and one was found, the city list is
            // reloaded only if CheckZipCode fails, and in that case the zip code is also cleared;
            // otherwise the existing city data is kept.
            if (ZipCodeBeforeProvince)
            {
                if (FoundZipCode)
                {
                    if (!CheckZipCode())
                    {
                        FoundZipCode = false;
                        ZipCode.Value = null;
                        SetCity((selectedObject as jsonRecord)?.id, false);
                    }
                }
                else
                {
                    SetCity((selectedObject as jsonRecord)?.id, false);
                }
            }
            else
            {
                SetCity((selectedObject as jsonRecord)?.id, false);
            }

            // The caller's follow-up runs on the main thread after the city update.
            await Syvatec.Forms.Syvatec.InvokeOnMainThreadAsync(afterSelection);
        }

        #region Steps
        /// <summary>
        /// A signature change revalidates only the current step.
        /// </summary>
        private async void OnSignatureChanged(object s, EventArgs arg)
        {
            if (Loading)
            {
                return;
            }
            await Validate(true);
        }

        /// <summary>
        /// The paths are relative to this view model, so the pad takes its placeholder, blank flag
        /// and error text from SignatureNotBlank and the points go to
        /// SignatureObject.CurrentSignature.
        /// </summary>
        private void BindSignaturePad(CaptureSignaturePointsBehavior behavior)
        {
            SignaturePad.BindingContext = this;
            behavior.SetBinding(CaptureSignaturePointsBehavior.PointsProperty, "SignatureObject.CurrentSignature");
            SignaturePad.SetBinding(MaterialSignaturePad.PlaceholderProperty, "SignatureNotBlank.Label");
            SignaturePad.SetBinding(MaterialSignaturePad.NotBlankProperty, "SignatureNotBlank.Value");
            SignaturePad.SetBinding(MaterialSignaturePad.ErrorTextProperty, "SignatureNotBlank.Error");
        }

        private async Task ValidateAllSteps()
        {
            await Validate(false);
        }

        /// <summary>
        /// Setting HasPageConsensiAppeared also stops RefreshSignatureAndConsent from opening the
        /// document automatically later.
        /// </summary>
        private async void ShowRegDeclaration(object s, EventArgs arg)
        {
            if (loading)
            {
                return;
            }

            loading = true;
            FromPdfPage = true;
            HasPageConsensiAppeared = true;

            // The same PdfViewerPage instance is reused, so the Parent left from an earlier push
            // is cleared before pushing it again.
            PdfViewerPage.Parent = null;
            await Shell.Current.Navigation.PushModalAsync(PdfViewerPage);
        }

        /// <summary>
        /// The document opens automatically only once, while HasPageConsensiAppeared is still
        /// false, and only when the setup value Privacy_AutoOpenDocument is "1".
        /// </summary>
        private async Task RefreshSignatureAndConsent(StepItem step)
        {
            IsBusy = true;
            await Task.Delay(50);

            UpdateSignature(SignaturePad, step);

            if (PdfViewerPage is not null && !HasPageConsensiAppeared)
            {
                if (Convert.ToString(Setup.setup["Privacy_AutoOpenDocument"]) == "1")
                {
                    FromPdfPage = true;
                    HasPageConsensiAppeared = true;

                    PdfViewerPage.Parent = null;
                    await Shell.Current.Navigation.PushModalAsync(PdfViewerPage);
                }
            }

            IsBusy = false;
        }

        private async void OnConsentClosed(IValidatableObject validateable_reading)
        {
            // Consent is recorded as "1" only when the user agreed; a refusal leaves the previous
            // value unchanged.
            if (PdfViewerPage.IAgree && validateable_reading != null)
            {
                validateable_reading.StringValue = "1";
            }
            await Shell.Current.Navigation.PopModalAsync();

            // Clearing loading after the pop and a short delay lets ShowRegDeclaration respond
            // again.
            await Task.Delay(50);
            loading = false;
        }

        private async void OnSelectionChange(IValidatableObject validateable_reading, Syncfusion.XForms.Buttons.SelectionChangedEventArgs e)
        {
            // Index 0 shows No, 1 shows Yes, and any other index clears the description; this runs
            // even while loading, so loaded answers still get their labels.
            if (e.Index < 2)
            {
                validateable_reading.Description = e.Index == 0 ? Syvatec.Forms.Resources.AppResources.No : Syvatec.Forms.Resources.AppResources.Yes;
            }
            else
            {
                validateable_reading.Description = null;
            }

            if (Loading)
            {
                return;
            }

            // Any answer change revalidates every step on the main thread, not just the current
            // one.
            await Syvatec.Forms.Syvatec.InvokeOnMainThreadAsync(ValidateAllSteps);
        }
        #endregion
    }
}
