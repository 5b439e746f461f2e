/*
 * Backs a multi-choice picker popup. The first list assigned to ItemsSource becomes the full item
 * set, and Items keeps returning it. Filter replaces ItemsSource with case-insensitive matches
 * from that set. MaxHeight and FilterResult are derived from the current list and raise change
 * notifications along with it. Call Reset before loading a different list, because otherwise the
 * next assignment is treated as a filtered view rather than a new base.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Newtonsoft.Json;
using Realms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syvatec.Forms.Helpers;
using Syvatec.Forms.Views;

namespace Syvatec.Forms.ViewModels
{
    public class MultiChoicePickerViewModel : BaseViewModel
    {
        IList<ChoicePickerItem> itemsSource;    // eventually a filtered Items list when the Filter is set
        IList<ChoicePickerItem> baseSource;     // the real Items source, in case we do a filter

        bool isTop, isBottom;
        bool hasFilter;     // true if items count > FilterItemsCount

        public void Reset()
        {
            this.itemsSource = null;
            this.baseSource = null;
        }

        public IList<ChoicePickerItem> Items => this.baseSource;
        public IList<ChoicePickerItem> ItemsSource
        {
            get => this.itemsSource;
            set
            {
                // Only the first assignment after construction or Reset captures the base list and
                // decides HasFilter; later assignments, such as the ones Filter makes, leave both
                // untouched.
                if (this.itemsSource == null)
                {
                    this.baseSource = value;
                    this.HasFilter = (value?.Count ?? 0) > MultiChoicePicker.FilterItemsCount;
                }

                this.SetProperty(ref this.itemsSource, value);

                OnPropertyChanged(nameof(this.MaxHeight));
            }
        }

        public Command CancelCommand { get; set; }
        public Command OkCommand { get; set; }


        public double MaxHeight
        {
            // Example: 5 visible items with the filter shown gives 128 + 5 * 48 + 56 = 424.
            get => 128 + (this.ItemsSource?.Count() ?? 0) * 48 + (this.HasFilter ? 56 : 0);
        }

        public bool IsTop
        {
            get => isTop;
            set => SetProperty(ref isTop, value);
        }

        public bool IsBottom
        {
            get => isBottom;
            set => SetProperty(ref isBottom, value);
        }

        public MultiChoicePickerViewModel(MultiChoicePicker popup)
        {
            this.itemsSource = null;
            this.baseSource = null;

            CancelCommand = new Command(async () => await popup.Hide(false));
            // Ok can run only while popup.HasSelection() returns true; Cancel has no such
            // condition.
            OkCommand = new Command(async () => await popup.Hide(true), () => popup.HasSelection());
        }


        public bool HasFilter
        {
            get => this.hasFilter;
            set => SetProperty(ref this.hasFilter, value);
        }
        public string FilterResult
        {
            // For 3 matches out of 10 items this yields "(3 / 10) ".
            get => this.ItemsSource == null ? null : $"({this.ItemsSource.Count} / { this.baseSource.Count}) ";
        }

        public void Filter(string filter)
        {
            if (string.IsNullOrEmpty(filter))
                this.ItemsSource = this.baseSource;
            else
                this.ItemsSource = this.baseSource.Where(i => i.DisplayText.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();

            OnPropertyChanged("FilterResult");
        }
    }
}
