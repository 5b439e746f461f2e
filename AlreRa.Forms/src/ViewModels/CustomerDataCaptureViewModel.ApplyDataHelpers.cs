/*
 * Moves incoming customer data into the bound fields of the customer data capture view model.
 * Enrollment values from a DynamicObject are written as display strings into EnrollmentData, with
 * dates reformatted and lists joined. An address is first resolved against the Realm database,
 * which turns country and province codes and a city name into record ids, and is then applied to
 * the country, province, city and zip code fields. Two event handlers rerun validation: one when
 * the password-update choice changes, and one when the birthdate field's error state changes
 * outside loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

using Xamarin.Forms;

using Realms;

using Newtonsoft.Json.Linq;

using Syvatec.Forms;
using Syvatec.Forms.Models;
using Syvatec.Forms.ValidationRules;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Resources;
using Syvatec.Forms.Views;

using AlreRa.Forms;
using AlreRa.Forms.Models;

using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.TextInputLayout;

using Forms9Patch;

using static Syvatec.Forms.Syvatec;

namespace AlreRa.Forms.ViewModels
{
    public partial class CustomerDataCaptureViewModel : BaseViewModel
    {
        /// <summary>
        /// Carries one address from ResolveAddress to ApplyAddress. The caller supplies the codes,
        /// city name and zip code, and ResolveAddress fills in the ids.
        /// </summary>
        private sealed class AddressSelection
        {
            public string? CountryCode;
            public string? CountryId;
            public string? ProvinceCode;
            public string? ProvinceId;
            public string? City;
            public string? CityId;
            public string? ZipCode;
        }

        private async void OnUpdatingPasswordSelectionChanged(object? sender, Syncfusion.XForms.Buttons.SelectionChangedEventArgs e)
        {
            // Only index 1 shows the password fields. Index 0 and any index of 2 or more hide
            // them.
            if (e.Index < 2)
                UpdatingPasswordVisible = e.Index == 1;
            else
                UpdatingPasswordVisible = false;

            // Validation runs after the visibility is set, so it checks against the new state.
            await InvokeOnMainThreadAsync(async () => await Validate(false));
        }

        private void ShowEnrollmentData(DynamicObject data)
        {
            foreach (jsonProperty property in EnrollmentData.Keys)
            {
                if (property.Primitive == "date")
                {
                    string? date = data[property.name]?.ToString();
                    // A missing or empty date leaves the earlier StringValue as it was.
                    if (!String.IsNullOrEmpty(date))
                    {
                        // The year, month and day are read by position from a yyyy-MM-dd prefix.
                        // With "2021-03-07T00:00" and the pattern "dd/MM/yyyy", the result is
                        // "07/03/2021".
                        string formatted = ShortDatePattern.Replace("yyyy", date.Substring(0, 4)).Replace("MM", date.Substring(5, 2)).Replace("dd", date.Substring(8, 2));
                        EnrollmentData[property].StringValue = formatted;
                    }
                }
                else if (property.List == "true")
                {
                    // A null or non-array value leaves the earlier StringValue unchanged. Each
                    // item is cast to string, so a non-string item throws.
                    object[]? items = data[property.name] as object[];
                    if (items != null)
                    {
                        List<string> values = new List<string>();
                        foreach (object item in items)
                            values.Add((string)item);
                        EnrollmentData[property].StringValue = String.Join(", ", values);
                    }
                }
                else
                    EnrollmentData[property].StringValue = data[property.name]?.ToString() ?? String.Empty;
            }
        }

        private void ResolveAddress(Realm realm, AddressSelection address)
        {
            if (!String.IsNullOrEmpty(address.CountryCode))
                address.CountryId = realm.All<Country>().Where(i => i.Code != null && i.Code.Equals(address.CountryCode)).FirstOrDefault()?.Id;

            if (!String.IsNullOrEmpty(address.ProvinceCode))
                address.ProvinceId = realm.All<StateProvince>().Where(i => i.Code != null && i.Code.Equals(address.ProvinceCode)).FirstOrDefault()?.Id;

            // The city is looked up only after a province id has resolved. An unknown province
            // code therefore leaves CityId null.
            if (!String.IsNullOrEmpty(address.City) && !String.IsNullOrEmpty(address.ProvinceId))
            {
                string? cityName = address.City;
                string? provinceId = address.ProvinceId;
                // The name match ignores case and is limited to the resolved province. For
                // example, "madrid" matches a record "Madrid", and City then takes the stored
                // spelling.
                Municipality? city = realm.All<Municipality>().Where(i => i.Description != null && i.Description.Equals(cityName, StringComparison.OrdinalIgnoreCase) && i.StateProvinceRaw.Equals(provinceId)).FirstOrDefault();

                if (city != null)
                {
                    address.CityId = city.Id;
                    address.City = city.Description;
                }
            }
        }

        private void ApplyAddress(AddressSelection address)
        {
            if (!String.IsNullOrEmpty(address.CountryId))
                SetCountry(address.CountryId, true);

            // When the zip code comes before the province, only the zip code is applied and the
            // province and city ids are ignored.
            if (!ZipCodeBeforeProvince)
            {
                if (!String.IsNullOrEmpty(address.ProvinceId))
                    SetProvince(address.ProvinceId, true);
                if (!String.IsNullOrEmpty(address.CityId))
                    SetCity(address.CityId, true);
            }
            else if (!String.IsNullOrEmpty(address.ZipCode))
                SetZipCode(address.ZipCode, true);

            // After the selections, the raw codes and text are written into the field values, so
            // the fields hold them even where no id resolved.
            if (!String.IsNullOrEmpty(address.CountryCode) && Country != null)
                Country.Value = address.CountryCode;
            if (!String.IsNullOrEmpty(address.ProvinceCode) && Province != null)
                Province.Value = address.ProvinceCode;
            if (!String.IsNullOrEmpty(address.City) && City != null)
                City.Value = address.City;
            if (!String.IsNullOrEmpty(address.ZipCode) && ZipCode != null)
                ZipCode.Value = address.ZipCode;
        }

        private async void OnBirthdateChanged(object? s, PropertyChangedEventArgs e)
        {
            // Only changes to HasError trigger validation, and none runs while Loading is set.
            if (e.PropertyName == "HasError" && !Loading)
                await Validate(true);
        }
    }
}
