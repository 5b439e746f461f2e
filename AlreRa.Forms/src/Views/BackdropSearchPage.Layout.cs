/*
 * Builds a search page in code on a Syncfusion backdrop, with bindings to the page's binding
 * context. The back layer holds five search entries and a scan button. The front layer shows a
 * titled results list. Title-bar buttons swap visibility on IsBackLayerRevealed: search shows
 * while it is true, add and tune while it is false.
 */
using System;

using Syncfusion.ListView.XForms;
using Syncfusion.XForms.Backdrop;
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.TextInputLayout;
using Syvatec.Forms.Converters;
using Syvatec.Forms.ViewModels;
using AlreRa.Forms.Resources;
using AlreRa.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreRa.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BackdropSearchPage : SfBackdropPage, IPageHasViewModel
    {
        private BackdropSearchPage search;
        private Grid MainGrid;
        private Entry _searchName;
        private Entry _searchSurname;
        private Entry _searchEmail;
        private Entry _searchPhone;
        private Entry _searchCard;
        private SfButton bFAB;
        private SfListView resultsView;

        private void InitializeComponent()
        {
            search = this;

            // Page resources
            var inverter = new NegateBooleanConverter();
            var searchLoyaltyCustomerTemplate = new DataTemplate(LoadDataTemplate);
            var searchSelectedLoyaltyCustomerTemplate = new DataTemplate(LoadDataTemplate);
            Resources = new ResourceDictionary
            {
                { "inverter", inverter },
                { "searchLoyaltyCustomerTemplate", searchLoyaltyCustomerTemplate },
                { "searchSelectedLoyaltyCustomerTemplate", searchSelectedLoyaltyCustomerTemplate }
            };

            // Page
            SetValue(SfBackdropPage.BackLayerRevealOptionProperty, RevealOption.Fill);
            Shell.SetNavBarHasShadow(this, false);
            Shell.SetNavBarIsVisible(this, true);
            Shell.SetTabBarIsVisible(this, false);
            SetBinding(Page.TitleProperty, new Binding("Title"));
            SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfacePrimary");
            SetBinding(SfBackdropPage.IsBackLayerRevealedProperty, new Binding("IsBackLayerRevealed", BindingMode.TwoWay));

            // Title view
            var titleLabel = new Label { Style = GetStyle("TITLE") };
            titleLabel.SetBinding(Label.TextProperty, new Binding("Title"));

            var engageSearchButton = new SfButton
            {
                Style = GetStyle("TOOLBAR"),
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Margin = new Thickness(8, 0, 0, 0),
                Text = Syvatec.Forms.Resources.Alias.search
            };
            engageSearchButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsBackLayerRevealed"));
            engageSearchButton.Clicked += EngageSearch_Clicked;

            var addLoyaltyCustomerButton = new SfButton
            {
                Style = GetStyle("TOOLBAR"),
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Margin = new Thickness(8, 0, 0, 0),
                Text = Syvatec.Forms.Resources.Alias.add
            };
            addLoyaltyCustomerButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsBackLayerRevealed", converter: inverter));
            addLoyaltyCustomerButton.Clicked += AddLoyaltyCustomer_Clicked;

            var tuningButton = new SfButton
            {
                Style = GetStyle("TOOLBAR"),
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(0),
                Text = Syvatec.Forms.Resources.Alias.tune
            };
            tuningButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsBackLayerRevealed", converter: inverter));
            tuningButton.Clicked += Tuning_Clicked;

            var titleBar = new StackLayout { Style = GetStyle("TITLEVIEW") };
            titleBar.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfacePrimary");
            titleBar.Children.Add(titleLabel);
            titleBar.Children.Add(engageSearchButton);
            titleBar.Children.Add(addLoyaltyCustomerButton);
            titleBar.Children.Add(tuningButton);

            var titleView = new StackLayout();
            titleView.Children.Add(titleBar);
            Shell.SetTitleView(this, titleView);

            // Back layer: search fields
            _searchName = new Entry();
            _searchSurname = new Entry();
            _searchEmail = new Entry();
            _searchPhone = new Entry();
            _searchCard = new Entry();

            var searchFields = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0, 16),
                Spacing = 4
            };
            searchFields.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfacePrimary");
            searchFields.Children.Add(CreateSearchInput(AppResources.SearchByName, Syvatec.Forms.Resources.Alias.person, _searchName, "SearchName", SearchByName_Completed));
            searchFields.Children.Add(CreateSearchInput(AppResources.SearchBySurname, Syvatec.Forms.Resources.Alias.people, _searchSurname, "SearchSurname", SearchBySurname_Completed));
            searchFields.Children.Add(CreateSearchInput(AppResources.SearchByEmail, Syvatec.Forms.Resources.Alias.mail, _searchEmail, "SearchEmail", SearchByEmail_Completed));
            searchFields.Children.Add(CreateSearchInput(AppResources.SearchByPhone, Syvatec.Forms.Resources.Alias.phone, _searchPhone, "SearchPhone", SearchByPhone_Completed));
            searchFields.Children.Add(CreateSearchInput(AppResources.SearchByCard, Syvatec.Forms.Resources.Alias.card_membership, _searchCard, "SearchCard", Entry_Completed));

            bFAB = new SfButton { Style = GetStyle("FABScan") };
            bFAB.Clicked += bFAB_Clicked;
            bFAB.SetBinding(VisualElement.IsVisibleProperty, new Binding("InputByBarcodeReader"));

            MainGrid = new Grid { VerticalOptions = LayoutOptions.FillAndExpand };
            MainGrid.Children.Add(searchFields);
            MainGrid.Children.Add(bFAB);

            var backContent = new Grid { VerticalOptions = LayoutOptions.FillAndExpand };
            backContent.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfacePrimary");
            backContent.Children.Add(MainGrid);

            var backLayer = new BackdropBackLayer();
            ((Xamarin.Forms.Internals.IDynamicResourceHandler)backLayer).SetDynamicResource(BackdropBackLayer.BackgroundColorProperty, "SurfacePrimary");
            backLayer.SetValue(BackdropBaseView.ContentProperty, backContent);
            SetValue(SfBackdropPage.BackLayerProperty, backLayer);

            // Front layer: results
            var resultTitle = new Label
            {
                HeightRequest = 48,
                Margin = new Thickness(16, 0),
                FontSize = 16,
                VerticalOptions = LayoutOptions.Fill,
                VerticalTextAlignment = TextAlignment.Center
            };
            resultTitle.SetBinding(Label.TextProperty, new Binding("ResultTitle"));
            resultTitle.SetDynamicResource(Label.TextColorProperty, "OnSurface_Active");

            resultsView = new SfListView
            {
                ItemsSourceChangeCachingStrategy = ItemsSourceChangeCachingStrategy.RecycleListViewItems,
                AutoFitMode = AutoFitMode.Height,
                SelectionMode = Syncfusion.ListView.XForms.SelectionMode.None,
                ItemTemplate = searchLoyaltyCustomerTemplate,
                SelectedItemTemplate = searchSelectedLoyaltyCustomerTemplate,
                SelectionGesture = TouchGesture.Tap
            };
            Grid.SetRow(resultsView, 1);
            resultsView.SetBinding(SfListView.SelectedItemProperty, new Binding("ResultsSelected"));
            resultsView.SetBinding(SfListView.ItemsSourceProperty, new Binding("Results"));
            resultsView.ItemTapped += resultsView_ItemTapped;

            var resultsPanel = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand };
            resultsPanel.Children.Add(resultTitle);
            resultsPanel.Children.Add(resultsView);

            var safeAreaRow = new RowDefinition();
            safeAreaRow.SetBinding(RowDefinition.HeightProperty, new Binding("iOS_SafeAreaInset.Bottom"));

            var frontContent = new Grid { VerticalOptions = LayoutOptions.FillAndExpand };
            frontContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            frontContent.RowDefinitions.Add(safeAreaRow);
            frontContent.Children.Add(resultsPanel);

            var safeAreaFill = new Grid();
            Grid.SetRow(safeAreaFill, 1);
            safeAreaFill.SetDynamicResource(VisualElement.BackgroundColorProperty, "PrimaryVariant");
            frontContent.Children.Add(safeAreaFill);

            var frontLayer = new BackdropFrontLayer();
            ((Xamarin.Forms.Internals.IDynamicResourceHandler)frontLayer).SetDynamicResource(BackdropFrontLayer.BackgroundColorProperty, "Elevation");
            frontLayer.SetValue(BackdropBaseView.ContentProperty, frontContent);
            SetValue(SfBackdropPage.FrontLayerProperty, frontLayer);
        }

        private SfTextInputLayout CreateSearchInput(string hint, string icon, Entry entry, string path, EventHandler completed)
        {
            var iconLabel = new Label { Text = icon, Style = GetStyle("ICON") };
            // The icon takes its colour from the nearest enclosing SfTextInputLayout, so it
            // follows that layout's focus colour.
            iconLabel.SetBinding(Label.TextColorProperty, new Binding("CurrentActiveColor",
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(SfTextInputLayout), 1)));

            var leadingView = new StackLayout();
            leadingView.Children.Add(iconLabel);

            entry.Style = GetStyle("Entry_OnPrimary");
            entry.SetBinding(Entry.TextProperty, new Binding(path));
            entry.Completed += completed;
            // Every search entry shares one focus handler.
            entry.Focused += Entry_Focused;

            return new SfTextInputLayout
            {
                Style = GetStyle("InputLayout_OnPrimary_LeadingViewInside"),
                Hint = hint,
                LeadingView = leadingView,
                InputView = entry
            };
        }

        private static Style GetStyle(string key)
        {
            // Throws if the key is missing from application resources or isn't a Style.
            return (Style)Application.Current.Resources[key];
        }
    }
}
