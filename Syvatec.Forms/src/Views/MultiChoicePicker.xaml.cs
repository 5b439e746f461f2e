/*
 * A popup page, shown and closed through PopupNavigation, that lists ChoicePickerItem entries from
 * its view model behind a filter entry and lets the user pick one item, or several when
 * MultiChoice is set. The chosen items are held in a set and mirrored in each item's Selected
 * flag. Hide reports them as indexes into ViewModel.Items through SelectionChanged. Show clears
 * the hiding flag and Hide sets it. While it is set, SetSelectedIndex, SetSelectedIndexes and the
 * scroll handler do nothing, so selection is frozen from Hide until the next Show.
 */
namespace Syvatec.Forms.Views
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Rg.Plugins.Popup.Services;
    using Syncfusion.GridCommon.ScrollAxis;
    using Syncfusion.ListView.XForms;
    using Syncfusion.ListView.XForms.Control.Helpers;
    using global::Syvatec.Forms.ViewModels;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MultiChoicePicker
    {
        /// <summary>
        /// Kept in step with each item's Selected flag. In single-choice mode every path leaves at
        /// most one item here.
        /// </summary>
        private readonly HashSet<ChoicePickerItem> SelectedItems = new HashSet<ChoicePickerItem>();
        private VisualContainer visualContainer;
        private bool hiding;
        public static readonly int FilterItemsCount = 20;

        public bool MultiChoice { get; set; }

        public event EventHandler<MultiChoiceEventArgs> SelectionChanged;

        public MultiChoicePickerViewModel ViewModel { get; set; }

        public MultiChoicePicker()
        {
            this.InitializeComponent();
            // The view model receives this page and is also the binding context, so XAML bindings
            // and code share one instance.
            this.BindingContext = this.ViewModel = new MultiChoicePickerViewModel(this);

            this.visualContainer = SfListViewHelper.GetVisualContainer(this.collectionView);
            // Scroll changes drive the IsTop and IsBottom flags in ScrollRows_Changed.
            this.visualContainer.ScrollRows.Changed += this.ScrollRows_Changed;
        }

        protected override void OnAppearing()
        {
            this.ViewModel.OnPropertyChanged("FilterResult");
            base.OnAppearing();

            //Scroll to selectedItem
            if (this.ViewModel.ItemsSource.Any(i => i.Selected))
            {
                // The index counts rows of ItemsSource, the list as displayed, not Items. The
                // continuation after the 100 ms delay may run off the UI thread, so the scroll is
                // posted back to the main thread.
                var index = this.ViewModel.ItemsSource.IndexOf(this.ViewModel.ItemsSource.Where(i => i.Selected).FirstOrDefault());


                Task.Delay(100).ContinueWith(f => Syvatec.InvokeOnMainThread(() =>
                {
                    this.collectionView.LayoutManager.ScrollToRowIndex(index, Syncfusion.ListView.XForms.ScrollToPosition.Center, true);
                }));
            }
        }

        public async Task Show()
        {
            this.hiding = false;

            // Each showing starts with an empty filter.
            this.Filter.Text = null;

            await PopupNavigation.Instance.PushAsync(this);
        }

        public async Task Hide(bool raise_event)
        {
            this.hiding = true;

            // In single mode the args carry the selected item's index in Items and no array. In
            // multi mode they carry -1 and an array of Items indexes in the set's enumeration
            // order, not list order. For example, items at positions 5 and 2 may arrive as {5, 2}.
            if (raise_event)
                this.SelectionChanged?.Invoke(this, new MultiChoiceEventArgs(this.MultiChoice,
                    this.MultiChoice ? -1 : this.ViewModel.Items.IndexOf(this.SelectedItems.FirstOrDefault()),
                    this.MultiChoice ? this.SelectedItems.Select(
                        i => this.ViewModel.Items.IndexOf(i)).ToArray() : null));

            await PopupNavigation.Instance.PopAsync();
        }

        public bool HasSelection()
        {
            return this.SelectedItems.Count > 0;
        }

        public void SetSelectedIndex(int index)
        {
            if (this.hiding)
                return;

            // Clear selection
            var def = this.SelectedItems.FirstOrDefault();
            if (def != null)
                def.Selected = false;
            this.SelectedItems.Clear();

            // Indexes refer to Items, the full list, as ChoicePicker and Hide count them. -1 or an
            // index past the end leaves nothing selected.
            if (index < (this.ViewModel.Items?.Count ?? 0) && index != -1)
            {
                this.SelectedItems.Add(this.ViewModel.Items[index]);
                this.ViewModel.Items[index].Selected = true;
            }
        }

        public void SetSelectedIndexes(int[] indexes)
        {
            if (this.hiding)
                return;

            // Clear selection
            foreach (var def in this.SelectedItems)
                def.Selected = false;
            this.SelectedItems.Clear();

            if (indexes != null)
            {
                // With Count 3, the indexes {0, 5, 2, -1} select items 0 and 2: 5 is filtered out
                // by the Where and -1 is skipped. A repeated index adds its item to the set only
                // once.
                if ((this.ViewModel.Items?.Count ?? 0) > 0)
                    foreach (var index in indexes.Where(i => i < this.ViewModel.Items.Count))
                    {
                        if (index != -1)
                        {
                            this.SelectedItems.Add(this.ViewModel.Items[index]);
                            this.ViewModel.Items[index].Selected = true;
                        }
                    }
            }
        }

        private void Entry_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.ViewModel.Filter(this.Filter.Text);

            //Scroll to selectedItem
            var index = this.ViewModel.ItemsSource.IndexOf(this.ViewModel.ItemsSource.Where(i => i.Selected).FirstOrDefault());
            this.collectionView.LayoutManager.ScrollToRowIndex(index, Syncfusion.ListView.XForms.ScrollToPosition.Center, true);
        }

        private void collectionView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            if (e.ItemData is ChoicePickerItem i)
            {
                // Multi mode toggles the tapped item and adds it to or removes it from the set.
                // Single mode clears the previous choice and selects the tapped item, so tapping
                // it again keeps it selected.
                if (this.MultiChoice)
                {
                    i.Selected = !i.Selected;
                    if (i.Selected)
                    {
                        if (!this.SelectedItems.Contains(i))
                            this.SelectedItems.Add(i);
                    }
                    else
                    {
                        if (this.SelectedItems.Contains(i))
                            this.SelectedItems.Remove(i);
                    }
                }
                else
                {
                    var def = this.SelectedItems.FirstOrDefault();
                    if (def != null)
                        def.Selected = false;
                    this.SelectedItems.Clear();

                    i.Selected = true;
                    this.SelectedItems.Add(i);
                }

                // Lets the OK command re-evaluate whether it can run after every change.
                this.ViewModel.OkCommand.ChangeCanExecute();
            }
        }

        #region IsTop / IsBottom
        private void ScrollRows_Changed(object sender, ScrollChangedEventArgs e)
        {
            if (this.hiding)
                return;

            // IsTop is true whenever the scroll value is not 0, that is, while the list is
            // scrolled away from its start. With 30 display items, IsBottom stays true while the
            // last visible row is below 29 and turns false once row 29 is visible.
            this.ViewModel.IsTop = this.visualContainer.ScrollRows.ScrollBar.Value != 0;
            this.ViewModel.IsBottom = this.visualContainer.ScrollRows.LastBodyVisibleLineIndex != collectionView.DataSource.DisplayItems.Count - 1;
        }
        #endregion
    }
}
