/*
 * Shows the locally stored records of one synced class in a data grid. The constructor reads that
 * class's SyncObj from Realm and adds one grid column per field, chosen by the field's type.
 * OnAppearing then creates the view model from the page title and gives it to the grid's first
 * behavior, so the title set in the constructor decides which data is loaded.
 */
using System;
using System.Linq;
using Syvatec.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfDataGrid.XForms;
using Syvatec.Forms.Helpers;
using Realms;
using Syvatec.Forms.Models;

namespace Syvatec.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OfflineDataPage : ContentPage
    {
        public OfflineDataViewModel ViewModel { get; private set; }

        public OfflineDataPage(string class_name)
        {
            InitializeComponent();

            Title = class_name;

            var objects = Syvatec.RealmDB((Realm realm) =>
            {
                return realm.Find<SyncObj>(class_name).DetachObject();
            });

            foreach (var f in objects.Fields)
            {
                // Switches on the CLR type name, so a field whose type matches none of these cases
                // gets no column.
                switch (objects.FieldsType[f].Name)
                {
                    case "String":
                        // Dots become underscores in the mapping name, so "Address.City" maps to
                        // "Address_City" while the header still shows "Address.City".
                        dataGrid.Columns.Add(new GridTextColumn { MappingName = f.Replace('.', '_'), HeaderText = f, HeaderCellTextSize = 14, TextAlignment = TextAlignment.Start });
                        break;

                    case "DateTime":
                        dataGrid.Columns.Add(new GridDateTimeColumn { MappingName = f.Replace('.', '_'), HeaderText = f, HeaderCellTextSize = 14, TextAlignment = TextAlignment.Start });
                        break;

                    case "Int16":
                    case "Int32":
                    case "Int64":
                        // Integer types show zero decimal places; Double below keeps the grid's
                        // default formatting.
                        dataGrid.Columns.Add(new GridNumericColumn { MappingName = f.Replace('.', '_'), NumberDecimalDigits = 0, HeaderText = f, HeaderCellTextSize = 14, TextAlignment = TextAlignment.Start });
                        break;

                    case "Double":
                        dataGrid.Columns.Add(new GridNumericColumn { MappingName = f.Replace('.', '_'), HeaderText = f, HeaderCellTextSize = 14, TextAlignment = TextAlignment.Start });
                        break;

                    case "Boolean":
                        dataGrid.Columns.Add(new GridSwitchColumn { MappingName = f.Replace('.', '_'), HeaderText = f, HeaderCellTextSize = 14, TextAlignment = TextAlignment.Start, AllowEditing = false });
                        break;
                }
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // A new view model is built on every appearance. First() requires the grid to have at
            // least one behavior.
            dataGrid.Behaviors.First().BindingContext = ViewModel = new OfflineDataViewModel(Title);
            ViewModel.IsBusy = false;
        }


    }
}
