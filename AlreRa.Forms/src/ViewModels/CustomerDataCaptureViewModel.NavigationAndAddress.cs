/*
 * Part of the view model for a multi-step customer data capture form. It builds summary rows bound
 * to AddIn entries and moves between steps. In UpdatingData mode, steps flagged HideOnUpdating are
 * skipped and left out of the numbering. It also runs the cascading address lookups from the Realm
 * database (country to provinces, province to cities, city to zip codes, and zip code back to
 * matching provinces and cities), releases state on disposal and serializes the captured
 * signature. Navigation methods share currentStep and lastEnabledStep. Address methods share
 * zipcode_province, zipcode_city and allProvinceCount, and each Set call replaces the picker
 * collections below it.
 */
using Forms9Patch;
using Label = Xamarin.Forms.Label;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization.Json;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Models;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreRa.Forms.ViewModels
{
    public partial class CustomerDataCaptureViewModel : BaseViewModel
    {
        /// <summary>
        /// Builds one summary row: an icon glyph picked from the lowercased name, a value label
        /// bound to that field's AddIn entry, and a caption label under it, then appends the row to
        /// the given layout.
        /// </summary>
        private void CreateSummaryItem(StackLayout summary, string name, string label, string key)
        {
            // The name is lowercased to match the keys in GetSummaryIcon.
            var icon = new Label { Style = (Style)Syvatec.Forms.Syvatec.App.Resources["ICON"], Text = GetSummaryIcon(name.ToLower()), HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
            // SetDynamicResource makes the colours follow theme resource changes at runtime
            // instead of being fixed when the label is created.
            icon.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive");
            var summary_value = new Label { FontSize = 16  };
            summary_value.SetDynamicResource(Label.TextColorProperty, "OnSurface_Active");
            var summary_label = new Label { Text = label, FontSize = 14 };
            summary_label.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive");
            var add_wrapper = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Fill, Margin = new Thickness(16, 16, 16, 0), Spacing = 16 };
            add_wrapper.Children.Add(icon);
            add_wrapper.Children.Add(new StackLayout { Children = { summary_value, summary_label } });

            // The path is built by concatenation, so a key of "email" gives
            // "AddIn[email].Description". It is an indexer path resolved against whatever binding
            // context the row inherits from the summary layout.
            Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
            {
                summary_value.SetBinding(Label.TextProperty, "AddIn[" + key + "].Description");
            });

            summary.Children.Add(add_wrapper);
        }

        /// <summary>
        /// Maps a lowercased field name to a one-character string for the icon font. Several names
        /// share one glyph, such as the mobile and mail pairs and all the agreement flags. Any
        /// other name returns null, so its icon label shows no text.
        /// </summary>
        private string GetSummaryIcon(string name)
        {
            switch (name)
            {
                case "name": return (char)0xe7fd + "";
                case "surname": return (char)0xe7fb + "";
                case "address.country": return (char)0xe8b4 + "";
                case "gender": return (char)0xe63d + "";
                case "dateofbirth": return (char)0xe7e9 + "";
                case "mobilenumber":
                case "mobilephone": return (char)0xe0cd + "";
                case "emailaddress":
                case "mailaddress": return (char)0xe158 + "";
                case "privacyagreed":
                case "emailcommunicationagreed":
                case "mobilecommunicationagreed":
                case "profilingagreed":
                case "datasharingagreed": return (char)0xf0dc + "";
                case "card": return (char)0xe89a + "";
                default: return null;
            }
        }

        public bool IsBackLayerRevealed
        {
            get { return isBackLayerRevealed; }
            // NoBackLayerRevealed is derived from the same field and has no setter, so its change
            // is raised here.
            set { SetProperty(ref isBackLayerRevealed, value); OnPropertyChanged("NoBackLayerRevealed"); }
        }

        public bool NoBackLayerRevealed { get { return !isBackLayerRevealed; } }

        public Thickness FrontLayerMargin
        {
            get { return frontLayerMargin; }
            set { SetProperty(ref frontLayerMargin, value); }
        }

        public List<StepItem> Steps
        {
            get { return steps; }
            set
            {
                // StepsSkip1 and StepsTake1 are computed from steps on each read, so both are
                // notified whenever the list is replaced.
                SetProperty(ref steps, value);
                OnPropertyChanged("StepsSkip1");
                OnPropertyChanged("StepsTake1");
            }
        }
        public List<StepItem> StepsSkip1 {
            get
            {
                // Returns every step after the first; in update mode hidden steps are dropped as
                // well. When steps is null the result is null.
                if(UpdatingData)
                    return steps?.Skip(1)?.Where(i => !i.HideOnUpdating)?.ToList();
                else
                    return steps?.Skip(1)?.ToList();
            }
        }
        public List<StepItem> StepsTake1 { get { return steps?.Take(1)?.ToList(); } }

        public double StepHeight
        {
            get { return stepHeight; }
            set { SetProperty(ref stepHeight, value); }
        }

        public async void GotoLastEnabled()
        {
            // Assumes a step's Index equals its position in Steps, as the CurrentStep setter also
            // does. Being async void, callers cannot await it or catch its exceptions.
            await Steps[LastEnabledStep].SetCurrent();
        }

        /// <summary>
        /// Gives the 1-based position shown to the user. Outside update mode this is index + 1. In
        /// update mode it counts the visible steps up to index: with steps 0 to 4 and step 1
        /// hidden, index 3 gives 3, from steps 0, 2 and 3.
        /// </summary>
        public int GetStepItemPos(int index)
        {
            if(UpdatingData)
            {
                return Steps.Where(i => i.Index <= index &&!i.HideOnUpdating).Count();
            }
            else
            {
                return index + 1;
            }
        }

        public int LastStepIndex
        {
            get
            {
                // In update mode this is the Index of the last visible step, or -1 when every step
                // is hidden.
                if (UpdatingData)
                {
                    StepItem lasts_step = Steps.Where(i => !i.HideOnUpdating).LastOrDefault();
                    return lasts_step?.Index ?? -1;
                } else
                {
                    return Steps.Count - 1;
                }
            }
        }

        public async void NextStep()
        {
            // Validation runs before the keyboard is hidden and before moving on.
            await Validate(); 
            DependencyService.Get<ISoftKeyboard>().Hide();

            // In update mode the target is the first visible step after the current one, and the
            // move happens only while the current step lies before LastStepIndex. Otherwise the
            // target is simply the next index. On the last step nothing happens.
            if(UpdatingData)
            {
                StepItem next_enabled_step = Steps.Where(i => i.Index > currentStep.Index && !i.HideOnUpdating).FirstOrDefault();
                if (next_enabled_step != null && currentStep.Index < LastStepIndex)
                {
                    await next_enabled_step.SetCurrent();
                }
            } else { 
                if (currentStep.Index < Steps.Count - 1)
                {
                    await Steps[currentStep.Index + 1].SetCurrent();
                }
            }
        }

        public async void PrevStep()
        {
            DependencyService.Get<ISoftKeyboard>().Hide();

            if(UpdatingData)
            {
                // First() throws when no step is visible, so update mode needs at least one
                // visible step.
                int first_step_index = Steps.Where(i => !i.HideOnUpdating).First().Index;
                StepItem prev_enabled_step = Steps.Where(i => i.Index < currentStep.Index && !i.HideOnUpdating).LastOrDefault();
                // Moves to the nearest visible step before the current one, unless the current
                // step is already at or before the first visible step.
                if (currentStep.Index > first_step_index)
                {
                    await prev_enabled_step.SetCurrent();
                }
            }
            else
            {
                if (currentStep.Index > 0)
                {
                    await Steps[currentStep.Index - 1].SetCurrent();
                }
            }
        }

        public bool NoFirstStep { get { return (CurrentStep?.Index ?? 0) != 0 || true; } }

        /// <summary>
        /// Storing a non-null step scrolls its ScrollView to the top and unlocks it if it lies
        /// beyond LastEnabledStep. It then rebuilds the title numbers and marks it as the only
        /// selected step. The dependent properties are notified even when null is assigned.
        /// </summary>
        public StepItem CurrentStep
        {
            get { return currentStep; }
            set
            {
                SetProperty(ref currentStep, value);
                if (value != null)
                {
                    currentStep.ScrollView?.ScrollToAsync(0, 0, false);
                    int index = currentStep.Index;

                    // Reaching a new furthest step raises LastEnabledStep and enables it. In
                    // update mode validation also runs here, without being awaited.
                    if (index > LastEnabledStep)
                    {
                        LastEnabledStep = index;
                        currentStep.IsEnabled = true;

                        if(UpdatingData)
                            Validate();
                    }

                    // With five steps, step 1 hidden and index 3 current in update mode, cur is 3
                    // and all is 4, and these two numbers are passed to the StepOf format.
                    int cur = UpdatingData ? Steps.Where(i => i.Index <= index && !i.HideOnUpdating).Count() : index + 1;
                    int all = UpdatingData ? Steps.Where(i => !i.HideOnUpdating).Count() : Steps.Count;

                    Title = string.Format(Syvatec.Forms.Resources.AppResources.StepOf, cur, all);
                    StepTitle = Steps[index].Title;

                    // Clearing every Selected flag first leaves exactly one step selected
                    // afterwards.
                    for (int i = 0; i < Steps.Count; i++)
                    {
                        Steps[i].Selected = false;
                    }

                    Steps[index].Selected = true;
                }
                OnPropertyChanged("Steps");
                OnPropertyChanged("NoFirstStep");
                OnPropertyChanged("NoLastStep");
                OnPropertyChanged("JoinCard");
            }
        }

        public int LastEnabledStep {
            get { return lastEnabledStep; }
            // NoLastStep compares against this value, so its change is raised here.
            set { SetProperty(ref lastEnabledStep, value); OnPropertyChanged("NoLastStep"); }
        }

        /// <summary>
        /// True while the current step is behind the furthest unlocked step; a null current step
        /// counts as index 0.
        /// </summary>
        public bool NoLastStep { get { return (CurrentStep?.Index ?? 0) < LastEnabledStep; } }

        public string StepTitle
        {
            get { return stepTitle; }
            set { SetProperty(ref stepTitle, value); }
        }

        /// <summary>
        /// DynamicPagesCreated is disposed only on the disposing path. Every reference is dropped
        /// and every collection cleared on both paths, before base.Dispose runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DynamicPagesCreated?.Dispose();
            }

            DynamicPagesCreated = null;
            currentStep = null;

            Country = null;
            Province = null;
            City = null;
            ZipCode = null;
            Phone = null;
            Email = null;
            Card = null;

            steps.Clear();
            steps = null;

            countries?.Clear();
            countries = null;

            provinces?.Clear();
            provinces = null;

            cities?.Clear();
            cities = null;

            zipCodes?.Clear();
            zipCodes = null;

            PrivacyKeys?.Clear();
            PrivacyKeys = null;

            AddIn?.Clear();
            AddIn = null;

            EnrollmentData?.Clear();
            EnrollmentData = null;

            base.Dispose(disposing);
        }

        /// <summary>
        /// Setting false discards the zip-derived province and city lists, so CheckZipCode stops
        /// restricting them.
        /// </summary>
        public bool FoundZipCode
        {
            get { return foundZipCode; }
            set
            {
                SetProperty(ref foundZipCode, value);
                if (!value)
                {
                    zipcode_province = null;
                    zipcode_city = null;
                }
            }
        }

        /// <summary>
        /// Passes when both province and city are empty. Otherwise the province must appear in
        /// zipcode_province and then the city in zipcode_city. When a list is null, that check
        /// passes only if the matching field object itself is null. For example, Province "A"
        /// listed but City non-null with zipcode_city null gives false.
        /// </summary>
        public bool CheckZipCode()
        {
            if (String.IsNullOrEmpty(Province?.Value) && String.IsNullOrEmpty(City?.Value))
                return true;

            bool result = false;
            if ((zipcode_province?.Where(i => i.code == Province?.Value).Any() ?? Province == null))
            {
                result = zipcode_city?.Where(i => i.code == City?.Value).Any() ?? City == null;
            }
            return result;
        }

        /// <summary>
        /// Loads the provinces whose CountryRaw equals country_id and stores their count in
        /// allProvinceCount for SetAllProvince. An empty id yields an empty list and leaves the
        /// count unchanged.
        /// </summary>
        public void SetCountry(string country_id, bool first = false)
        {
            var list = new List<jsonRecord>();

            if(!String.IsNullOrEmpty(country_id))
            { 
                Syvatec.Forms.Syvatec.RealmDB(realm =>
                {
                    foreach(var item in realm.All<StateProvince>().Where(i => i.CountryRaw != null && i.CountryRaw.Equals(country_id)))
                    {
                        list.Add(new jsonRecord() { id = item.Id, code = item.Code, description = item.Description });
                    }
                    allProvinceCount = list.Count;
                    var Code = realm.Find<Country>(country_id).Code;
                });
            }

            // On a user change, rather than the first load, the dependent province, city and zip
            // values are cleared and the form is revalidated.
            if(!first)
            {
                if(Province != null)Province.Value = null;
                if(City != null)City.Value = null;
                if(ZipCode != null)ZipCode.Value = null;    
                
                Validate();
            }

            // Provinces is always replaced, sorted by description. Cities and ZipCodes are reset
            // to null until later Set calls fill them.
            Provinces = new ObservableCollection<jsonRecord>(list.OrderBy(i => i.description));
            Cities = null;
            ZipCodes = null;            
        }

        public void SetProvince(string province_id, bool first = false)
        {
            var list = new List<jsonRecord>();
            if(!String.IsNullOrEmpty(province_id))
            {
                Syvatec.Forms.Syvatec.RealmDB(realm =>
                {
                    foreach (var item in realm.All<Municipality>().Where(i => i.StateProvinceRaw != null && i.StateProvinceRaw.Equals(province_id)))
                    {
                        // Both code and description hold the municipality description, so
                        // City.Value stores a description rather than a code. CheckZipCode and
                        // SetZipCode compare against that description.
                        list.Add(new jsonRecord() { id = item.Id, code = item.Description, description = item.Description });
                    }
                });
            }

            if (!first)
            {
                if(City != null)City.Value = null;
                // When ZipCodeBeforeProvince is set, the zip code drives the province choice, so
                // it is kept.
                if(ZipCode != null && !ZipCodeBeforeProvince)ZipCode.Value = null;
            }
            Cities = new ObservableCollection<jsonRecord>(list.OrderBy(i => i.description));
            ZipCodes = null;
        }

        public void SetCity(string city_id, bool first = false)
        {
            var list = new List<jsonRecord>();

            if(!String.IsNullOrEmpty(city_id))
            { 
                Syvatec.Forms.Syvatec.RealmDB(realm =>
                {
                    // The first ToList loads the zip rows for the city. The country filter then
                    // walks the parent relations in memory, keeping only zips whose municipality
                    // belongs to the selected country code.
                    foreach (var item in realm.All<MunicipalityZipCode>().Where(i => !String.IsNullOrEmpty(i.ParentIdRaw) && i.ParentIdRaw.Equals(city_id)).ToList().Where(i => i.ParentId.StateProvince.Country.Code == Country.Value).ToList())
                    {
                        list.Add(new jsonRecord() { code = item.ZipCode, description = item.ZipCode });
                    }
                });
            }

            if (!first && !ZipCodeBeforeProvince)
            {
                if(ZipCode != null)ZipCode.Value = null;
            }
            ZipCodes = new ObservableCollection<jsonRecord>(list.OrderBy(i => i.description));
        }

        /// <summary>
        /// Reverse lookup from a zip code to its provinces and cities, skipped entirely when
        /// EmptyMunicipalityZipCode is set. An empty zip marks it not found, which clears the
        /// cached lists and falls back to the full province list.
        /// </summary>
        public void SetZipCode(string zipcode, bool first = false)
        {
            if (EmptyMunicipalityZipCode)
                return;

            var list_province = new List<jsonRecord>();
            var list_city = new List<jsonRecord>();

            if (String.IsNullOrEmpty(zipcode))
            {
                FoundZipCode = false;
            }
            else
            {
                Syvatec.Forms.Syvatec.RealmDB(realm =>
                {
                    var cities = realm.All<MunicipalityZipCode>()
                    .Where(i => i.ZipCode != null && i.ZipCode.Equals(zipcode)).ToList();

                    // Only matches inside the currently selected country count.
                    cities = cities.Where(i => i.ParentId?.StateProvince?.Country?.Code == Country.Value).ToList();

                    FoundZipCode = cities.Count > 0;

                    foreach (var city in cities)
                    {
                        // Provinces are deduplicated by code, but each matching row adds a city. A
                        // zip shared by two municipalities of one province gives one province and
                        // two cities.
                        if (!list_province.Any(i => i.code.Equals(city.ParentId.StateProvince.Code)))
                        {
                            list_province.Add(new jsonRecord() { code = city.ParentId.StateProvince.Code, description = city.ParentId.StateProvince.Description });
                        }
                    }

                    foreach (var city in cities)
                    {
                        list_city.Add(new jsonRecord() { code = city.ParentId.Description, description = city.ParentId.Description });
                    }
                });
            }

            // With no match, the full province list is restored and the current Province and City
            // values are left as they are.
            if(!FoundZipCode)
            {
                SetAllProvince();
                return;
            }

            zipcode_province = list_province;
            zipcode_city = list_city;

            // If the current province and city are both among the matches, the pickers are left
            // unchanged.
            if (!String.IsNullOrEmpty(Province.Value) && list_province.Where(i => i.code == Province.Value).Any() && !String.IsNullOrEmpty(City.Value) && list_city.Where(i => i.code == City.Value).Any())
            {
                return;
            }
            else
            {
                if (!first)
                {
                    if (Province != null) 
                        Province.Value = null;
                    if (City != null) 
                        City.Value = null;
                }

                // Otherwise the pickers are narrowed to the matched entries only, after clearing
                // the selections unless this is the first load.
                Provinces = new ObservableCollection<jsonRecord>(list_province.OrderBy(i => i.description));
                Cities = new ObservableCollection<jsonRecord>(list_city.OrderBy(i => i.description));
            }
        }

        /// <summary>
        /// Rebuilds the province list for the country code in Country.Value only when the current
        /// count differs from allProvinceCount. A list of that size is taken as already complete.
        /// If no country matches, the list is empty and the count becomes 0.
        /// </summary>
        private void SetAllProvince()
        {
            if((Provinces?.Count??0) != allProvinceCount)
            {
                var list = new List<jsonRecord>();
                Syvatec.Forms.Syvatec.RealmDB(realm =>
                {
                    var country_id = realm.All<Country>().Where(i => i.Code != null && i.Code.Equals(this.Country.Value)).FirstOrDefault()?.Id;
                    if (country_id != null)
                    {
                        foreach (var item in realm.All<StateProvince>().Where(i => i.CountryRaw != null && i.CountryRaw.Equals(country_id)))
                        {
                            list.Add(new jsonRecord() { id = item.Id, code = item.Code, description = item.Description });
                        }
                    }
                });

                allProvinceCount = list.Count;

                Provinces = new ObservableCollection<jsonRecord>(list.OrderBy(i => i.description));
                // Cities is reset because the old city list may belong to a province no longer
                // offered.
                Cities = null;
            }
        }

        /// <summary>
        /// Serializes each point of the current signature as an object with X and Y, so two points
        /// give [{"X":1,"Y":2},{"X":3,"Y":4}] in JArray's indented output. An empty signature gives
        /// "[]".
        /// </summary>
        public string GetSignatureString()
        {
            var result = new JArray();
            foreach(var v in SignatureObject.CurrentSignature)
            {
                result.Add(new JObject() { { "X", v.X }, { "Y", v.Y } });
            }
            return result.ToString();
        }
    }
}
