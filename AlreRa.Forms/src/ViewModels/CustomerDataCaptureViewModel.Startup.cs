/*
 * Startup helpers for the data-capture view model. They fill the country list from the Realm
 * database and preselect the store's country. They also show the first step and test which earlier
 * steps stay visible.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;

using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Newtonsoft.Json;
using Syncfusion.XForms.Buttons;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.ValidationRules;
using AlreRa.Forms.Models;
using AlreRa.Forms.Resources;
using AlreRa.Forms.Views;

using Map = System.Collections.Generic.Dictionary<string, Syvatec.Forms.ValidationRules.ValidatableObject<string>>;
using static Syvatec.Forms.ValidationRules.ValidatableObject<string>;
using Syvatec.Forms;

namespace AlreRa.Forms.ViewModels
{
    public partial class CustomerDataCaptureViewModel : BaseViewModel
    {
        private void GetCurrentRealmCountry(Realms.Realm realm)
        {
            // The list is built only while null or empty, so later calls keep the existing
            // collection and any bindings to it.
            if (Countries == null || Countries.Count == 0)
            {
                List<jsonRecord> countries = new List<jsonRecord>();
                foreach (var c in realm.All<Country>().OrderBy(i => i.Description))
                {
                    countries.Add(new jsonRecord { id = c.Id, code = c.Code, description = c.Description });
                }
                this.Countries = new ObservableCollection<jsonRecord>(countries);
            }

            if (this.Country != null)
            {
                this.Country.Value = SyvatecService.Connection.StoreCountry;
                // True when the database holds no municipality zip codes at all.
                this.EmptyMunicipalityZipCode = realm.All<Syvatec.Forms.Models.MunicipalityZipCode>().Count() == 0;

                // Yields null when no country's code matches the store country; that null is
                // passed on to SetCountry as is.
                string id = realm.All<Country>().Where(i => i.Code != null && i.Code.Equals(SyvatecService.Connection.StoreCountry)).FirstOrDefault()?.Id;
                this.SetCountry(id, false);
            }
        }

        private async void ShowFirstStep()
        {
            await Steps.First().SetCurrent();
            // The page is bound only after the first step has been made current.
            _page.BindingContext = this;
        }

        private bool HideOnUpdating(StepItem i)
        {
            // True for steps before the current one, unless they are flagged HideOnUpdating.
            return i.Index < currentStep.Index && !i.HideOnUpdating;
        }
    }
}
