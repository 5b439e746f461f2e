/*
 * Builds the whole page in code: the title view holds a step bar and a toolbar, and a backdrop is
 * set up with skipped steps behind and the step title and scan button in front, all bound to the
 * view model.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Converters;
using AlreRa.Forms.ViewModels;
using Syvatec.Forms.Services;
using Rg.Plugins.Popup.Extensions;
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.Backdrop;

namespace AlreRa.Forms.Views
{
    public partial class CustomerDataCapturePage : SfBackdropPage, IPageHasViewModel, IDisposable, IModalPage
    {
        private CustomerDataCapturePage settings;
        /// <summary>
        /// The step title sits in this grid, which starts fully transparent (Opacity 0). It stays
        /// hidden until its opacity is raised.
        /// </summary>
        private Grid MainGrid;
        private SfButton FAB;

        public CustomerDataCapturePage()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            settings = this;

            var converters = new ResourceDictionary
            {
                { "inverter", new NegateBooleanConverter() },
                { "id2Dynamic", new Id2DynamicObjectConverter() },
                { "code2Dynamic", new Code2DynamicObjectConverter() },
                { "stringToUpperCaseStringConverter", new StringToUpperCaseStringConverter() }
            };

            Disappearing += ContentPage_Disappearing;
            SetValue(Shell.NavBarHasShadowProperty, false);
            SetValue(Shell.NavBarIsVisibleProperty, true);
            SetValue(Shell.TabBarIsVisibleProperty, false);
            NavigationPage.SetHasBackButton(this, false);
            this.SetBinding(IsBackLayerRevealedProperty, "IsBackLayerRevealed");
            SetValue(BackLayerRevealOptionProperty, RevealOption.Auto);
            this.SetBinding(TitleProperty, "Title");
            SetDynamicResource(BackgroundColorProperty, "SurfacePrimary");
            Resources.Add(converters);

            var stepTemplate = new DataTemplate();
            var stepTemplateLoader = new StepTemplateLoader
            {
                parentValues = new object[] { stepTemplate, this },
                root = this
            };
            ((IDataTemplate)stepTemplate).LoadTemplate = stepTemplateLoader.LoadDataTemplate;
            Resources.Add("stepTemplate", stepTemplate);

            // Title view
            var titleView = new Grid
            {
                HeightRequest = 56,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            var stepsBar = new Grid
            {
                HeightRequest = 56,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            stepsBar.SetDynamicResource(BackgroundColorProperty, "SurfacePrimary");

            var stepsTaken = new StackLayout
            {
                HeightRequest = 56
            };
            stepsTaken.SetBinding(BindableLayout.ItemsSourceProperty, "StepsTake1");
            BindableLayout.SetItemTemplate(stepsTaken, stepTemplate);
            stepsTaken.SetBinding(View.MarginProperty, "Step1Margin");
            stepsBar.Children.Add(stepsTaken);

            var closeBackLayerButton = new SfButton
            {
                Style = (Style)Application.Current.Resources["TOOLBAR"],
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(8, 0)
            };
            closeBackLayerButton.Clicked += CloseBackLayer_Clicked;
            closeBackLayerButton.Text = Syvatec.Forms.Resources.Alias.expand_less;
            stepsBar.Children.Add(closeBackLayerButton);
            titleView.Children.Add(stepsBar);

            var toolbar = new StackLayout
            {
                HeightRequest = 56,
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            toolbar.SetBinding(IsVisibleProperty, "NoBackLayerRevealed");
            toolbar.SetDynamicResource(BackgroundColorProperty, "SurfacePrimary");

            var backButton = new SfButton();
            backButton.SetBinding(IsVisibleProperty, "NoFirstStep");
            backButton.Style = (Style)Application.Current.Resources["TOOLBAR"];
            backButton.Clicked += BackButton_Clicked;
            if (Device.RuntimePlatform == Device.iOS)
            {
                backButton.Text = Syvatec.Forms.Resources.Alias.arrow_back_ios;
                backButton.Margin = new Thickness(-8, 0, 16, 0);
            }
            else if (Device.RuntimePlatform == Device.Android)
            {
                backButton.Text = Syvatec.Forms.Resources.Alias.arrow_back;
                backButton.Margin = new Thickness(-8, 0, 24, 0);
            }
            toolbar.Children.Add(backButton);

            var titleLabel = new Label();
            titleLabel.SetBinding(Label.TextProperty, "Title");
            titleLabel.Style = (Style)Application.Current.Resources["TITLE"];
            toolbar.Children.Add(titleLabel);

            var revealButton = new SfButton();
            revealButton.SetBinding(IsVisibleProperty, "NoLastStep");
            revealButton.Style = (Style)Application.Current.Resources["TOOLBAR"];
            revealButton.HorizontalOptions = LayoutOptions.EndAndExpand;
            revealButton.Margin = new Thickness(8, 0);
            revealButton.Clicked += SkipToLastStep_Clicked;
            revealButton.Text = Syvatec.Forms.Resources.Alias.low_priority;
            toolbar.Children.Add(revealButton);
            titleView.Children.Add(toolbar);

            NavigationPage.SetTitleView(this, titleView);

            // Back layer
            var backLayer = new BackdropBackLayer();
            ((IDynamicResourceHandler)backLayer).SetDynamicResource(BackdropBackLayer.BackgroundColorProperty, "SurfacePrimary");

            var backLayerGrid = new Grid();
            backLayerGrid.SetBinding(HeightRequestProperty, "StepHeight");
            backLayerGrid.SetDynamicResource(BackgroundColorProperty, "SurfacePrimary");

            var stepsSkipped = new StackLayout();
            stepsSkipped.SetBinding(BindableLayout.ItemsSourceProperty, "StepsSkip1");
            BindableLayout.SetItemTemplate(stepsSkipped, stepTemplate);
            backLayerGrid.Children.Add(stepsSkipped);

            backLayer.Content = backLayerGrid;
            SetValue(BackLayerProperty, backLayer);

            // Front layer
            var frontLayer = new BackdropFrontLayer();
            ((IDynamicResourceHandler)frontLayer).SetDynamicResource(BackdropFrontLayer.BackgroundColorProperty, "Elevation");

            var frontGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            frontGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            var safeAreaRow = new RowDefinition();
            safeAreaRow.SetBinding(RowDefinition.HeightProperty, "iOS_SafeAreaInset.Bottom");
            frontGrid.RowDefinitions.Add(safeAreaRow);

            MainGrid = new Grid();
            MainGrid.SetDynamicResource(BackgroundColorProperty, "Elevation");
            MainGrid.VerticalOptions = LayoutOptions.FillAndExpand;
            MainGrid.Opacity = 0;
            MainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });
            MainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            var stepTitleLabel = new Label
            {
                Margin = new Thickness(16, 0)
            };
            stepTitleLabel.SetBinding(Label.TextProperty, "StepTitle");
            stepTitleLabel.FontSize = 16;
            stepTitleLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface_Active");
            stepTitleLabel.VerticalOptions = LayoutOptions.Center;
            MainGrid.Children.Add(stepTitleLabel);
            frontGrid.Children.Add(MainGrid);

            FAB = new SfButton
            {
                Style = (Style)Application.Current.Resources["FABScan"]
            };
            FAB.Clicked += ScanButton_Clicked;
            FAB.SetBinding(IsVisibleProperty, "BarcodeReaderAvailable");
            frontGrid.Children.Add(FAB);

            var bottomBar = new Grid();
            Grid.SetRow(bottomBar, 1);
            bottomBar.SetDynamicResource(BackgroundColorProperty, "PrimaryVariant");
            frontGrid.Children.Add(bottomBar);

            frontLayer.Content = frontGrid;
            SetValue(FrontLayerProperty, frontLayer);
        }
    }
}
