/*
 * Backs a loyalty customer search screen that has a back layer of search fields and a front layer
 * of results. RefreshSearch builds a filter string from either the free SearchText or the
 * individual fields, asks SyvatecService for matching customers, sorts them by Description and
 * publishes Results, ResultCount and the computed ResultTitle, hiding the back layer once results
 * are shown. A scanned barcode that arrives through MessagingCenter fills SearchCard and runs the
 * same search, but only while InputByBarcodeReader is on and the back layer is revealed. Choosing
 * a customer result opens that customer's page and records the list's top index, and
 * RefreshSelection later clears the selection through a one-shot timer.
 */
using Syncfusion.ListView.XForms;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.ViewModels;
using AlreRa.Forms.Models;
using AlreRa.Forms.Services;
using AlreRa.Forms.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

// ReSharper disable once CheckNamespace
namespace AlreRa.Forms.ViewModels
{
    public class BackdropSearchViewModel : BaseViewModel
    {
        /// <summary>
        /// One-shot timer that clears ResultsSelected; it stays disabled until RefreshSelection
        /// starts it, and because AutoReset is false each start fires once after 500 ms.
        /// </summary>
        private readonly Timer _timer;

        public LayoutBase LinearLayout { get; private set; }
        public Thickness LinearMargin { get; private set; }

        public BackdropSearchViewModel(IPageHasViewModel page) : base(page)
        {
            LinearLayout = new LinearLayout();
            LinearMargin = new Thickness(0d);
            ResultsSize = 72d;
            // The backing field is written directly, so no change notification is raised during
            // construction.
            _isBackLayerRevealed = true;

            _timer = new Timer()
            {
                Enabled = false,
                AutoReset = false,
                Interval = 500
            };
            _timer.Elapsed += (sender, e) =>
            {
                // Runs on a timer thread, so the reset is posted to the UI thread before it is
                // applied to ResultsSelected.
                Device.BeginInvokeOnMainThread(() => ResultsSelected = null);
            };

            Title = Syvatec.Forms.Resources.AppResources.LoyaltyCustomerSearch;
        }

        /// <summary>
        /// Clears the selection about 800 ms after the call: a 300 ms delay runs first, then the
        /// continuation starts the 500 ms timer, whose handler sets ResultsSelected to null on the
        /// UI thread.
        /// </summary>
        public void RefreshSelection()
        {
            Task.Delay(300).ContinueWith(e =>
            {
                _timer.Start();
            });
        }

        private bool _isBackLayerRevealed;

        public bool IsBackLayerRevealed
        {
            get => _isBackLayerRevealed;
            set => SetProperty(ref _isBackLayerRevealed, value);
        }

        /// <summary>
        /// Puts the screen back into its initial search state: barcode input follows reader
        /// availability, the field criteria and results are emptied, and the back layer is shown
        /// again.
        /// </summary>
        public void Clear()
        {
            InputByBarcodeReader = BarcodeReaderAvailable;

            ClearSearchCriteria();
            // The field is written without notification, so IsBackLayerRevealed is raised
            // explicitly below, together with ResultTitle, which is computed from ResultCount and
            // has no setter of its own.
            _isBackLayerRevealed = true;

            ResultsSelected = null;
            Results = null!;
            ResultCount = 0;
            OnPropertyChanged(nameof(IsBackLayerRevealed));
            OnPropertyChanged(nameof(ResultTitle));
        }

        private ObservableCollection<ISearch> results;

        public ObservableCollection<ISearch> Results
        {
            get => results;
            set => SetProperty(ref results, value);
        }


        private string _searchText;

        public string SearchText
        {
            get => _searchText;
            set => SetProperty(ref _searchText, value);
        }

        private LayoutBase resultsLayout = new LinearLayout();
        public LayoutBase ResultsLayout
        {
            get => resultsLayout;
            private set => SetProperty(ref resultsLayout, value);
        }

        private double resultsSize;

        public double ResultsSize
        {
            get => resultsSize;
            set => SetProperty(ref resultsSize, value);
        }

        private Thickness resultsMargin = new Thickness(0d);

        public Thickness ResultsMargin
        {
            get => resultsMargin;
            private set => SetProperty(ref resultsMargin, value);
        }

        /// <summary>
        /// Set by EngageResultSelected from the page when a customer is opened, and reset to null
        /// for any other result type.
        /// </summary>
        public double? TopIndex { get; set; }

        /// <summary>
        /// Only Result_LoyaltyCustomer results lead anywhere: the page's current top index is
        /// stored before navigating so that it can be read back later, while any other ISearch
        /// value only clears TopIndex.
        /// </summary>
        public void EngageResultSelected(ISearch value)
        {
            if (value is Result_LoyaltyCustomer result_LoyaltyCustomer)
            {
                TopIndex = (Page as BackdropSearchPage).GetTopIndex();
                OpenLoyaltyCustomerPage(result_LoyaltyCustomer);
            }
            else
            {
                TopIndex = null;
            }
        }

        private ISearch resultsSelected;

        public ISearch ResultsSelected
        {
            get => resultsSelected;
            set
            {
                if (resultsSelected == value)
                {
                    return;
                }

                SetProperty(ref resultsSelected, value);
            }
        }

        /// <summary>
        /// Pushes a LoyaltyCustomerPage for the chosen customer; because it is async void, callers
        /// cannot await it or observe its exceptions.
        /// </summary>
        public async void OpenLoyaltyCustomerPage(Result_LoyaltyCustomer customer)
        {
            await Syvatec.Forms.Syvatec.Show(new LoyaltyCustomerPage(customer));
        }

        private int resultCount;

        public int ResultCount
        {
            get => resultCount;
            private set => SetProperty(ref resultCount, value);
        }


        private bool searching;

        public bool Searching
        {
            get => searching;
            private set => SetProperty(ref searching, value);
        }

        /// <summary>
        /// Runs one search and updates the result properties, or shows an alert when no search term
        /// was given.
        /// </summary>
        public async Task RefreshSearch()
        {
            // The old results are cleared and Searching is raised before the query, so bound views
            // drop the previous list straight away.
            ResultCount = 0;
            Results = null;
            Searching = true;

            bool _emptySearch = false;

            IsBusy = true;
            // Yields briefly before the service call begins.
            await Task.Delay(50);
            try
            {
                // Free text takes precedence, so the individual fields are ignored while
                // SearchText is non-empty; the text is matched as a substring of either name or
                // surname, joined with or.
                if (!string.IsNullOrEmpty(SearchText))
                {
                    StringBuilder whereClause = new StringBuilder();
                    whereClause.Append("field(name) lk('%" + SearchText.ToQuotedString() + "%')");
                    whereClause.Append(" or(field(surname) lk('%" + SearchText.ToQuotedString() + "%'))");

                    var query = await SyvatecService.SearchLoyaltyCustomers(whereClause.ToString());
                    ResultCount = query?.Count ?? 0;
                    // Each customer is exposed as ISearch and the list is sorted by Description
                    // before it replaces Results.
                    Results = new ObservableCollection<ISearch>(query?.Select(i => i as ISearch).OrderBy(j => j.Description).ToList());
                    ResultsSelected = null;

                    // In this branch the results layer comes forward only when something was
                    // found, so an empty result leaves the search fields visible.
                    if (ResultCount != 0)
                    {
                        IsBackLayerRevealed = false;
                    }
                }
                else if (!string.IsNullOrEmpty(SearchName) || !string.IsNullOrEmpty(SearchSurname) || !string.IsNullOrEmpty(SearchEmail) || !string.IsNullOrEmpty(SearchPhone) || !string.IsNullOrEmpty(SearchCard))
                {
                    // Each non-empty field adds one condition: the first opens the clause and
                    // later ones are wrapped as " and(...)", so every given field must match. Name
                    // and surname are substring matches (lk with % on both sides), while email,
                    // phone and card must be equal; for example, name N and card C give
                    // "field(name) lk('%N%') and(field(loyaltycards.code) eq('C'))", with N and C
                    // in their ToQuotedString form.
                    bool name = !string.IsNullOrEmpty(SearchName), surname = !string.IsNullOrEmpty(SearchSurname), email = !string.IsNullOrEmpty(SearchEmail), phone = !string.IsNullOrEmpty(SearchPhone), card = !string.IsNullOrEmpty(SearchCard);

                    StringBuilder whereClause = new StringBuilder();

                    if (name)
                    {
                        whereClause.Append("field(name) lk('%" + SearchName.ToQuotedString() + "%')");
                    }

                    if (surname)
                    {
                        if (whereClause.IsEmpty())
                        {
                            whereClause.Append("field(surname) lk('%" + SearchSurname.ToQuotedString() + "%')");
                        }
                        else
                        {
                            whereClause.Append(" and(field(surname) lk('%" + SearchSurname.ToQuotedString() + "%'))");
                        }
                    }

                    if (email)
                    {
                        if (whereClause.IsEmpty())
                        {
                            whereClause.Append("field(emailaddress) eq('" + SearchEmail.ToQuotedString() + "')");
                        }
                        else
                        {
                            whereClause.Append(" and(field(emailaddress) eq('" + SearchEmail.ToQuotedString() + "'))");
                        }
                    }

                    if (phone)
                    {
                        if (whereClause.IsEmpty())
                        {
                            whereClause.Append("field(mobilenumber) eq('" + SearchPhone.ToQuotedString() + "')");
                        }
                        else
                        {
                            whereClause.Append(" and(field(mobilenumber) eq('" + SearchPhone.ToQuotedString() + "'))");
                        }
                    }

                    if (card)
                    {
                        if (whereClause.IsEmpty())
                        {
                            whereClause.Append("field(loyaltycards.code) eq('" + SearchCard.ToQuotedString() + "')");
                        }
                        else
                        {
                            whereClause.Append(" and(field(loyaltycards.code) eq('" + SearchCard.ToQuotedString() + "'))");
                        }
                    }

                    var query = await SyvatecService.SearchLoyaltyCustomers(whereClause.ToString());
                    ResultCount = query?.Count ?? 0;
                    Results = new ObservableCollection<ISearch>(query?.Select(i => i as ISearch).OrderBy(j => j.Description).ToList());
                    ResultsSelected = null;
                    // Unlike the free text branch, the back layer is hidden here even when nothing
                    // matched.
                    IsBackLayerRevealed = false;
                }
                else
                {
                    // No term was given; the alert is shown only after the finally block has
                    // cleared the busy flags.
                    _emptySearch = true;
                }
            }
            finally
            {
                // Runs even if the service call throws, so the busy indicators are not left on;
                // such an exception then skips the ResultTitle refresh and the alert below.
                Searching = false;
                IsBusy = false;
            }

            OnPropertyChanged(nameof(ResultTitle));

            if (_emptySearch)
            {
                await Syvatec.Forms.Syvatec.DisplayAlert(Syvatec.Forms.Resources.AppResources.PleaseSpecifyAtLeastOneSearchTerm);
            }
        }

        /// <summary>
        /// Resets only the five field criteria and the count; SearchText and Results are left to
        /// the caller.
        /// </summary>
        private void ClearSearchCriteria()
        {
            ResultCount = 0;

            SearchName = null;
            SearchSurname = null;
            SearchEmail = null;
            SearchPhone = null;
            SearchCard = null;
            OnPropertyChanged(nameof(ResultTitle));
        }

        public string ResultTitle
        {
            get
            {
                // A count of 3 fills the Results format with 3; a count of 0, which is also the
                // state before any search, gives NoResultsFound.
                return ResultCount != 0 ? string.Format(Syvatec.Forms.Resources.AppResources.Results, ResultCount) : Syvatec.Forms.Resources.AppResources.NoResultsFound;
            }
        }

        private string _searchName;

        public string SearchName
        {
            get => _searchName;
            set => SetProperty(ref _searchName, value);
        }

        private string _searchSurname;

        public string SearchSurname
        {
            get => _searchSurname;
            set => SetProperty(ref _searchSurname, value);
        }

        private string _searchEmail;

        public string SearchEmail
        {
            get => _searchEmail;
            set => SetProperty(ref _searchEmail, value);
        }

        private string _searchPhone;

        public string SearchPhone
        {
            get => _searchPhone;
            set => SetProperty(ref _searchPhone, value);
        }

        private string _searchCard;

        public string SearchCard
        {
            get => _searchCard;
            set => SetProperty(ref _searchCard, value);
        }

        private bool inputByBarcodeReader;

        public bool InputByBarcodeReader
        {
            // Reports true only while BarcodeReaderAvailable also holds, so the stored flag can be
            // on while the getter returns false.
            get => inputByBarcodeReader && BarcodeReaderAvailable;
            set
            {
                SetProperty(ref inputByBarcodeReader, value);

                // Turning the flag on routes "Barcode" messages to BarcodeSubscription, and
                // turning it off removes that route.
                if (value)
                {
                    MessagingCenter.Subscribe<object, string>(messageSubscriber, "Barcode", BarcodeSubscription);
                }
                else
                {
                    MessagingCenter.Unsubscribe<object, string>(messageSubscriber, "Barcode");
                }
            }
        }

        /// <summary>
        /// Private token that serves as the MessagingCenter subscriber, so Subscribe and
        /// Unsubscribe act on this view model's registration.
        /// </summary>
        private object messageSubscriber = new object();

        /// <summary>
        /// Scans are used only while the back layer is revealed; since RefreshSearch prefers
        /// SearchText, the scanned card code is searched only when SearchText is empty.
        /// </summary>
        private async void BarcodeSubscription(object sender, string code)
        {
            if (IsBackLayerRevealed)
            {
                SearchCard = code;
                await RefreshSearch();
            }
        }
    }
}
