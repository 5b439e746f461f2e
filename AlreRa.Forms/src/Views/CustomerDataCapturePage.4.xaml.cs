/*
 * Runs a stepped data-capture screen whose step list, progress bar and view-model segments move
 * together. On first appearance a leading pre-validated step is inserted ahead of the existing
 * steps and the progress bar's maximum is sized to the segment count plus one. Tapping a step
 * reads that row's item, compares its index with the currently selected one, and goes forward or
 * backward through the view model before updating selection, ticks and progress. Each row's
 * visuals are built in code by a data template whose gesture parameter carries the row item back
 * to the tap handler.
 */
using System;
using System.Linq;
using Syvatec.Forms;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.XForms.Backdrop;
using AlreRa.Forms.ViewModels;
using Syvatec.Forms.Events;
using Syncfusion.XForms.ProgressBar;
using Syvatec.Forms.Helpers;

namespace AlreRa.Forms.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CustomerDataCapturePage : SfBackdropPage, IPageHasViewModel, IDisposable, IModalPage
    {
        /// <summary>
        /// Null whenever BindingContext is not this view-model type.
        /// </summary>
        public CustomerDataCapturePageViewModel ViewModel => BindingContext as CustomerDataCapturePageViewModel;
        public bool CanBeNavigatedFromNavigationBar() => false;
        public bool IsModal { get; set; } = false;

		public CustomerDataCapturePage ()
		{
			try
			{
				InitializeComponent ();
			}
			catch (Exception ex)
			{

			}
		}

		/// <summary>
		/// Guards the one-time setup so later appearances, such as returning from another page, do
		/// not insert further leading steps.
		/// </summary>
		private bool first = true;
		protected override void OnAppearing()
		{
			try
			{
				if (first)
				{
					// Inserting at index 0 shifts every existing step down by one.
					StepsItemSource.Insert(0, new StepItem { Validated = true, NoLast = true });
					ListView_Steps.ItemSource = StepsItemSource;
					first = false;

					// The extra one counts the inserted leading step; for example, 4 segments give
					// a maximum of 5.
					progressBarSteps.Maximum = ViewModel.FormSegments.Count + 1;

					var step = StepsItemSource[0];

					// The template's top connector line is bound to NoFirst.
					step.NoFirst = true;
					step.Selected = true;
				}

				// Set on every appearance, not only the first.
				ViewModel.IsToSave = true;
			}
			catch (Exception ex)
			{

			}
		}

		private void StepItem_Tapped(object sender, EventArgs e)
		{
			try
			{
				// Depends on the tap recognizer being the row's first gesture recognizer; its
				// CommandParameter is bound to the row's own item by the template.
				var step = (sender as Grid).GestureRecognizers[0].GetValue(TapGestureRecognizer.CommandParameterProperty) as StepItem;

				// With no selected step, FirstOrDefault yields null and IndexOf gives -1, so any
				// tap then takes the forward path.
				int selected = StepsItemSource.IndexOf(StepsItemSource.FirstOrDefault(w => w.Selected));

				int findedItemIndex = StepsItemSource.IndexOf(step);
				// Tapping the step that is already selected does nothing.
				if (!diferentSteps(selected, findedItemIndex))
				{
					return;
				}

				// Equal indexes were already excluded, so this branch means a strictly later step.
				if (selected <= findedItemIndex)
				{
					SelectStepItemForward(step, findedItemIndex);
				}
				else
				{
					SelectStepItemBackward(step, findedItemIndex);

				}
			}
			catch (Exception ex)
			{

			}
		}

		/// <summary>
		/// Async void, so the tap handler neither waits for this nor sees its exceptions; selection
		/// changes only after NavigateSegment completes.
		/// </summary>
		private async void SelectStepItemForward(StepItem step, int findedItemIndex)
		{
            await ViewModel.NavigateSegment(ref step, findedItemIndex);

			// Clears selection from every item before the target is marked as selected.
			for (int i = 0; i < stepsItemSource.Count; i++)
			{
				var stepAction = StepsItemSource[i];
				stepAction.Selected = false;
			}

			var selectedItem = StepsItemSource[findedItemIndex];
			selectedItem.Selected = true;
			// For example, index 3 with 6 items gives 0.5.
			var result = SetProgressBarStep(findedItemIndex);
			await progressBarSteps.SetProgress(result);
		}

		private async void SelectStepItemBackward(StepItem step, int findedItemIndex)
		{
			// The view model is updated before the ticks are reset.
			await ViewModel.ReturnToSegment(ref step, findedItemIndex);

			// Clears ticks from the target onward, then re-ticks the target, so earlier steps
			// keep their tick when going back.
			for (int i = findedItemIndex; i < StepsItemSource.Count; i++)
			{
				StepsItemSource[i].Validated = false;
			}

			// Assumes view-model segment items and step items share the same indexes.
			ViewModel.FormSegmentItems[findedItemIndex].Validated = true;
			StepsItemSource[findedItemIndex].Validated = true;

			ReloadSteps(0, ViewModel.FormSegmentItems.Count - 1);
		}

		private bool diferentSteps(int selectedIndex, int findedItemIndex)
		{
			return selectedIndex != findedItemIndex;
		}

		private double SetProgressBarStep(int step)
		{
			double progressBarStep = 0;

			// Both branches give step / Count, e.g. step 2 of 10 gives 0.2 and step 8 of 10
			// gives 0.8.
			if(step <= stepsItemSource.Count - 5)
			{
				progressBarStep =  Convert.ToDouble(step) / Convert.ToDouble(stepsItemSource.Count);
			}
			else if(step > stepsItemSource.Count -5)
			{
				progressBarStep =  Convert.ToDouble(step) / Convert.ToDouble(stepsItemSource.Count);
			}

			return progressBarStep;
		}

		/// <summary>
		/// Rows use five columns: column 1 stacks the connector lines, index circle, index label
		/// and tick icon, and column 3 holds the title.
		/// </summary>
		private DataTemplate CreateStepItemTemplate()
		{
			return new DataTemplate(() =>
			{
				var grid = new Grid { HeightRequest = 56 };

				var tapGesture = new TapGestureRecognizer();
				tapGesture.Tapped += StepItem_Tapped;
				// Binding "." passes the row's whole StepItem as the parameter that
				// StepItem_Tapped reads back.
				tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
				grid.GestureRecognizers.Add(tapGesture);

				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 16 });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 24 });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 12 });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 16 });

				var topLine = new BoxView
				{
					VerticalOptions = LayoutOptions.Start,
					HorizontalOptions = LayoutOptions.Center,
					WidthRequest = 1,
					HeightRequest = 8
				};
				topLine.SetDynamicResource(VisualElement.BackgroundColorProperty, "OnSurfacePrimary_Active");
				topLine.SetBinding(VisualElement.IsVisibleProperty, "NoFirst");
				Grid.SetColumn(topLine, 1);
				grid.Children.Add(topLine);

				var indexCircle = new BoxView
				{
					HorizontalOptions = LayoutOptions.Center,
					VerticalOptions = LayoutOptions.Center,
					CornerRadius = 10,
					HeightRequest = 20,
					WidthRequest = 20
				};
				indexCircle.SetDynamicResource(VisualElement.BackgroundColorProperty, "OnSurfacePrimary");
				// The circle and the index label are shown through NoValidated, while the tick
				// icon follows Validated.
				indexCircle.SetBinding(VisualElement.IsVisibleProperty, "NoValidated");
				Grid.SetColumn(indexCircle, 1);
				grid.Children.Add(indexCircle);

				var indexLabel = new Label
				{
					VerticalOptions = LayoutOptions.Center,
					HorizontalOptions = LayoutOptions.Center,
					FontSize = 14,
					FontAttributes = FontAttributes.Bold
				};
				indexLabel.SetBinding(Label.TextProperty, "IndexAsString");
				indexLabel.SetDynamicResource(Label.TextColorProperty, "SurfacePrimary");
				indexLabel.SetBinding(VisualElement.IsVisibleProperty, "NoValidated");
				Grid.SetColumn(indexLabel, 1);
				grid.Children.Add(indexLabel);

				var validatedIcon = new Label
				{
					Text = "\uE86C",
					VerticalOptions = LayoutOptions.Center
				};
				validatedIcon.SetBinding(VisualElement.IsVisibleProperty, "Validated");
				// Looks for the ICON style in the page resources first and then in the application
				// resources; if neither has it, the icon keeps its default style.
				if (Resources.TryGetValue("ICON", out var iconStyle) || (Application.Current != null && Application.Current.Resources.TryGetValue("ICON", out iconStyle)))
				{
					validatedIcon.Style = iconStyle as Style;
				}
				validatedIcon.SetDynamicResource(Label.TextColorProperty, "OnSurfacePrimary");
				Grid.SetColumn(validatedIcon, 1);
				grid.Children.Add(validatedIcon);

				var titleLabel = new Label
				{
					VerticalOptions = LayoutOptions.Center,
					HorizontalOptions = LayoutOptions.Start,
					FontSize = 16
				};
				titleLabel.SetBinding(Label.TextProperty, "Title");
				titleLabel.SetBinding(Label.TextColorProperty, "TextColor");
				Grid.SetColumn(titleLabel, 3);
				grid.Children.Add(titleLabel);

				// The negative bottom margin pushes this line one unit past the row's lower edge.
				var bottomLine = new BoxView
				{
					VerticalOptions = LayoutOptions.End,
					HorizontalOptions = LayoutOptions.Center,
					WidthRequest = 1,
					HeightRequest = 8,
					Margin = new Thickness(0, 0, 0, -1)
				};
				bottomLine.SetDynamicResource(VisualElement.BackgroundColorProperty, "OnSurfacePrimary_Active");
				bottomLine.SetBinding(VisualElement.IsVisibleProperty, "NoLast");
				Grid.SetColumn(bottomLine, 1);
				grid.Children.Add(bottomLine);

				return grid;
			});
		}
    }
}
