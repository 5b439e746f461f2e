/*
 * Builds the Xamarin.Forms view trees for a data-capture section from Section metadata and binds
 * them by string path to view-model properties. BuildSection makes the section shell: a header
 * from BuildSectionHeader, a spacer or divider, a contents container whose visibility follows
 * Sections[key].Expanded, and a button that opens the notes popups. BuildForm turns each option
 * into a field in a wrapping FlexLayout, picking the control from the option's type. List-backed
 * types get a ChoicePicker, some with a fallback free-text Entry. Province, country and zip
 * changes call SetProvince, SetCountry and SetZipCode, and coordinate through the shared Loading,
 * busy, ZipCodeBeforeProvince and FoundZipCode members.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.XForms.ProgressBar;
using Syncfusion.XForms.TextInputLayout;
using Syvatec.Forms.Views;
using Syncfusion.XForms.Buttons;
using Syvatec.Forms.Models;
using Syvatec.Forms.ViewModels;
using Syncfusion.ListView.XForms;

namespace AlreRa.Forms.ViewModels {
	public partial class CustomerDataCaptureViewModel : BaseViewModel {		
		/// <summary>
		/// Returns a transparent MaterialView around a zero-spacing vertical StackLayout that
		/// holds, in order, the header, a gap or divider, the contents container and the notes
		/// button; index is used only by BuildSectionHeader.
		/// </summary>
		public MaterialView BuildSection (Syvatec.Forms.Models.Section section, int index) {						
			var mv = new MaterialView();
			mv.MaterialBackgroundColor = Color.Transparent;
			mv.StackOrientation = StackOrientation.Vertical;
			mv.HorizontalOptions = LayoutOptions.Fill;
			mv.VerticalOptions = LayoutOptions.Start;

			var layout = new StackLayout();			
			layout.Spacing = 0;
			layout.BackgroundColor = Color.Transparent;

			var header = BuildSectionHeader(section, index);						
			layout.Children.Add(header);

			// A section with no options that is expanded gets a 32-unit transparent gap, and every
			// other case gets a 1-unit gray divider; this is decided once at build time, so a
			// later change to expanded does not swap them.
			if (section.options == null && section.expanded) {
				layout.Children.Add(new BoxView() { HeightRequest = 32, BackgroundColor = Color.Transparent });
			}
			else {
				var box = new BoxView();
				box.HeightRequest = 1;
				box.BackgroundColor = Color.LightGray;
				layout.Children.Add(box);
			}
			
			var contents = new MaterialView();
			contents.StackOrientation = StackOrientation.Vertical;
			contents.HorizontalOptions = LayoutOptions.Fill;
			contents.VerticalOptions = LayoutOptions.StartAndExpand;
			contents.SetDynamicResource(VisualElement.BackgroundColorProperty, "Materialize_Secondary");
			// section.key is spliced into an indexer path: key "contact" gives
			// "Sections[contact].Expanded", so toggling that entry's Expanded shows or hides this
			// container without rebuilding the view.
			contents.SetBinding(VisualElement.IsVisibleProperty, "Sections[" + section.key + "].Expanded");
			layout.Children.Add(contents);
			
			var button = new ActionButton();
			button.ImageSource = "outline_text_snippet_black_24dp.png";
			button.HeightRequest = 40;
			button.WidthRequest = 40;
			button.ButtonColor = Color.Gray;
			button.IconColor = Color.White;
			layout.Children.Add(button);
			button.HorizontalOptions = LayoutOptions.End;
			button.VerticalOptions = LayoutOptions.Start;
			button.Margin = new Thickness(0, 6, 12, 0);
			// The handler captures this section and assigns it to Section.DisplayedSection before
			// anything is pushed. Section is pushed without animation and CustomNotes with
			// animation, so CustomNotes ends up on top of the popup stack.
			button.Clicked += (sender, e) => {
				Section.DisplayedSection = section;			
				CustomNotes.IsVisible = true;
				PopupNavMain.PushAsync(Section, false);
				PopupNavMain.PushAsync(CustomNotes, true);
			};
			button.BackgroundColor = Color.Transparent;
			mv.Content = layout;

			return mv;
		}

		/// <summary>
		/// Option types are read through this.Sections[KVP.key] rather than from KVP itself, so the
		/// view model's Sections entry must hold every option key in KVP.options; a null
		/// KVP.options makes the foreach throw a NullReferenceException.
		/// </summary>
		public MaterialView BuildForm (Syvatec.Forms.Models.Section KVP) {

			var row1 = new MaterialView();
			row1.StackOrientation = StackOrientation.Vertical;
			row1.HorizontalOptions = LayoutOptions.Fill;
			row1.VerticalOptions = LayoutOptions.FillAndExpand;			
			// Uses the same Expanded path as the section contents, so the fields collapse together
			// with their section.
			row1.SetBinding(VisualElement.IsVisibleProperty, "Sections[" + KVP.key + "].Expanded");
			row1.BackgroundColor = Color.Transparent;
			row1.Padding = new Thickness(12);

			var flex = new FlexLayout();
			flex.Direction = FlexDirection.Row;
			// Wrapping lets fields flow onto a new line once their relative bases in a line add up
			// past the full width.
			flex.Wrap = FlexWrap.Wrap;
			flex.AlignItems = FlexAlignItems.Start;
			flex.AlignContent = FlexAlignContent.Start;
			
			// Each option yields one field view in the flex layout, except HIDDEN options, which
			// are skipped entirely.
			foreach (var key in KVP.options) 
			{
				// The Entry is created up front because the ZIPCODES and CITY branches pair it
				// with a picker and every free-text branch hosts it.
				Entry entry = new Entry();
				SfTextInputLayout entry_input = null;
				SfTextInputLayout input = null;
				Entry masked = null;
				Xamarin.Forms.Grid grid = null;
				Frame frame = null;
				ChoicePicker choice = null;

				// Default share of a row. Email, website and city take a full row, and DOB takes
				// 0.2. These values are the field's relative basis in the wrapping row.
				var width = 0.5;				
				// Each comparison upper-cases the type, so "email" and "Email" both match EMAIL; a
				// null type throws on ToUpper.
				string Stype = this.Sections[KVP.key].options[key.key].type;
				if (Stype.ToUpper() == "HIDDEN") {
					continue;
				}
				if (Stype.ToUpper() == "EMAIL" || Stype.ToUpper() == "WEBSITE") {
					width = 1;
				}
				if (Stype.ToUpper() == "CITY") {
					width = 1;
				}
				if (Stype.ToUpper() == "DOB") {
					width = 0.2;
				}

				input = new SfTextInputLayout();

				// CITY appears here as well as in the width checks, so a city field takes a full
				// row and gets both a picker and a free-text fallback.
				if (Stype.ToUpper() == "CHOICE" || Stype.ToUpper() == "PROVINCES" || Stype.ToUpper() == "COUNTRIES" || Stype.ToUpper() == "ZIPCODES" || Stype.ToUpper() == "CITY") {					
					input.ErrorColor = Color.FromHex("#F30004");

					choice = new ChoicePicker();
					choice.HorizontalOptions = LayoutOptions.FillAndExpand;
					input.Content = choice;

					switch (Stype.ToUpper()) {
						case "CHOICE":
							// busy is a shared field: while one picker's handler runs Focus, a
							// SelectedIndexChanged raised from any picker during that call sees
							// busy set and does nothing. Focus is attempted only when the picker
							// is enabled and has a data source.
							choice.SelectedIndexChanged += (sender, e) => {
								if (!busy) {
									busy = true;
									if ((choice as ChoicePicker).IsEnabled && (choice as ChoicePicker).DataSource != null) {
										(choice as ChoicePicker).Focus();
									}
									busy = false;
								}
							};

							// CHOICE is the only case that requests TwoWay explicitly, and it
							// alone takes its list from the field's own AddIn entry instead of a
							// shared view-model list.
							choice.SetBinding(ChoicePicker.SelectedValueProperty, "AddIn[" + key.key + "].StringValue", BindingMode.TwoWay);
							choice.SetBinding(ChoicePicker.TextProperty, "AddIn[" + key.key + "].Description");
							choice.SetBinding(ChoicePicker.DataSourceProperty, "AddIn[" + key.key + "].DataSource");
							input.SetBinding(SfTextInputLayout.HintProperty, "AddIn[" + key.key + "].Label");
							input.SetBinding(SfTextInputLayout.ErrorTextProperty, "AddIn[" + key.key + "].Error");
							input.SetBinding(SfTextInputLayout.HasErrorProperty, "AddIn[" + key.key + "].HasError");
							break;
						case "PROVINCES":
							// Changes made while Loading is set are ignored, as are null
							// selections. When the zip code was entered first and found,
							// SetProvince runs only if CheckZipCode fails, after FoundZipCode and
							// ZipCode.Value are cleared. If the check passes, the province chosen
							// from the zip code stays.
							choice.SelectedIndexChanged += async (object sender, EventArgs e) => {
								if (!Loading) {
									if (choice.SelectedObject == null) {
										return;
									}

									if (ZipCodeBeforeProvince && FoundZipCode) {
										if (!CheckZipCode()) {
											FoundZipCode = false;
											ZipCode.Value = null;
											SetProvince((choice.SelectedObject as jsonRecord)?.id, false);
										}
									} else {
										SetProvince((choice.SelectedObject as jsonRecord)?.id, false);
									}

									// The re-measure is queued on the main thread after the
									// province update has run.
									await Syvatec.Forms.Syvatec.InvokeOnMainThreadAsync (() => {
										UI_Devtool.InvalidateMeasureNonVirtualized (100);
									});
								}
							};

							choice.SelectedIndexChanged += (sender, e) => {
								if (!busy) {
									busy = true;
									if ((choice as ChoicePicker).IsEnabled && (choice as ChoicePicker).DataSource != null) {
										(choice as ChoicePicker).Focus();
									}
									busy = false;
								}
							};

							choice.SetBinding(ChoicePicker.SelectedValueProperty, "AddIn[" + key.key + "].StringValue");
							choice.SetBinding(ChoicePicker.TextProperty, "AddIn[" + key.key + "].Description");
							choice.SetBinding(ChoicePicker.DataSourceProperty, "Provinces");
							input.SetBinding(SfTextInputLayout.HintProperty, "AddIn[" + key.key + "].Label");
							input.SetBinding(SfTextInputLayout.ErrorTextProperty, "AddIn[" + key.key + "].Error");
							input.SetBinding(SfTextInputLayout.HasErrorProperty, "AddIn[" + key.key + "].HasError");
							// The whole province input, not just the picker, is enabled or
							// disabled through HasProvinces.
							input.SetBinding(SfTextInputLayout.IsEnabledProperty, "HasProvinces");

							break;
						case "COUNTRIES":
							choice.SelectedIndexChanged += async (object sender, EventArgs e) => {
								if (!Loading) {
									// Loading is false inside this branch, so SetCountry always
									// receives false from this handler.
									SetCountry((choice.SelectedObject as jsonRecord)?.id, Loading);

									await Syvatec.Forms.Syvatec.InvokeOnMainThreadAsync (() => {
										UI_Devtool.InvalidateMeasureNonVirtualized (100);
									});
								}
							};

							choice.SelectedIndexChanged += (sender, e) => {
								if (!busy) {
									busy = true;
									if ((choice as ChoicePicker).IsEnabled && (choice as ChoicePicker).DataSource != null) {
										(choice as ChoicePicker).Focus();
									}
									busy = false;
								}
							};

							choice.SetBinding(ChoicePicker.SelectedValueProperty, "AddIn[" + key.key + "].StringValue");
							choice.SetBinding(ChoicePicker.TextProperty, "AddIn[" + key.key + "].Description");
							choice.SetBinding(ChoicePicker.DataSourceProperty, "Countries");
							input.SetBinding(SfTextInputLayout.HintProperty, "AddIn[" + key.key + "].Label");
							input.SetBinding(SfTextInputLayout.ErrorTextProperty, "AddIn[" + key.key + "].Error");
							input.SetBinding(SfTextInputLayout.HasErrorProperty, "AddIn[" + key.key + "].HasError");

							break;
						case "ZIPCODES":
							// The handler is attached only when ZipCodeBeforeProvince is true at
							// build time and is checked again on each keystroke. Loading stays set
							// during SetZipCode, so province or country handlers fired
							// synchronously by it are skipped. A five-character text like "12345"
							// is looked up, and "1234" clears the lookup with an empty string.
							if (ZipCodeBeforeProvince) {
								entry.TextChanged += (object s, TextChangedEventArgs e) => {
									if (ZipCodeBeforeProvince) {
										Loading = true;
										if (entry.Text?.Length == 5) {
											SetZipCode(entry.Text, Loading);
										} else {
											SetZipCode(string.Empty, Loading);
										}
										Loading = false;
									}
								};
							}

							choice.SelectedIndexChanged += (sender, e) => {
								if (!busy) {
									busy = true;
									if ((choice as ChoicePicker).IsEnabled && (choice as ChoicePicker).DataSource != null) {
										(choice as ChoicePicker).Focus();
									}
									busy = false;
								}
							};

							// The zip field has two inputs bound to the same AddIn StringValue:
							// the free-text entry is shown through NoZipCodes and the picker
							// through HasZipCodes.
							entry_input = new SfTextInputLayout();
							entry_input.Content = entry;

							entry.SetBinding(Entry.TextProperty, "AddIn[" + key.key + "].StringValue");
							entry_input.SetBinding(SfTextInputLayout.HintProperty, "AddIn[" + key.key + "].Label");
							entry_input.SetBinding(SfTextInputLayout.ErrorTextProperty, "AddIn[" + key.key + "].Error");
							entry_input.SetBinding(SfTextInputLayout.HasErrorProperty, "AddIn[" + key.key + "].HasError");
							entry_input.SetBinding(SfTextInputLayout.IsVisibleProperty, "NoZipCodes");

							choice.SetBinding(ChoicePicker.SelectedValueProperty, "AddIn[" + key.key + "].StringValue");
							choice.SetBinding(ChoicePicker.TextProperty, "AddIn[" + key.key + "].Description");
							choice.SetBinding(ChoicePicker.DataSourceProperty, "ZipCodes");
							// Only the zip-code picker input gets the InputLayout_OnSurface style.
							input.SetDynamicResource(VisualElement.StyleProperty, "InputLayout_OnSurface");
							input.SetBinding(SfTextInputLayout.HintProperty, "AddIn[" + key.key + "].Label");
							input.SetBinding(SfTextInputLayout.ErrorTextProperty, "AddIn[" + key.key + "].Error");
							input.SetBinding(SfTextInputLayout.HasErrorProperty, "AddIn[" + key.key + "].HasError");
							input.SetBinding(SfTextInputLayout.IsVisibleProperty, "HasZipCodes");

							break;
						case "CITY":
							choice.SelectedIndexChanged += (sender, e) => {
								if (!busy) {
									busy = true;
									if ((choice as ChoicePicker).IsEnabled && (choice as ChoicePicker).DataSource != null) {
										(choice as ChoicePicker).Focus();
									}
									busy = false;
								}
							};

							// Mirrors the zip-code pairing: the picker uses Cities and HasCities,
							// and the free-text entry uses NoCities, both writing the same
							// StringValue.
							entry_input = new SfTextInputLayout();
							entry_input.Content = entry;

							choice.SetBinding(ChoicePicker.SelectedValueProperty, "AddIn[" + key.key + "].StringValue");
							choice.SetBinding(ChoicePicker.TextProperty, "AddIn[" + key.key + "].Description");
							choice.SetBinding(ChoicePicker.DataSourceProperty, "Cities");
							input.SetBinding(SfTextInputLayout.HintProperty, "AddIn[" + key.key + "].Label");
							input.SetBinding(SfTextInputLayout.ErrorTextProperty, "AddIn[" + key.key + "].Error");
							input.SetBinding(SfTextInputLayout.HasErrorProperty, "AddIn[" + key.key + "].HasError");
							input.SetBinding(VisualElement.IsVisibleProperty, "HasCities");

							entry.SetBinding(Entry.TextProperty, "AddIn[" + key.key + "].StringValue");
							entry_input.SetBinding(SfTextInputLayout.HintProperty, "AddIn[" + key.key + "].Label");
							entry_input.SetBinding(SfTextInputLayout.ErrorTextProperty, "AddIn[" + key.key + "].Error");
							entry_input.SetBinding(SfTextInputLayout.HasErrorProperty, "AddIn[" + key.key + "].HasError");
							entry_input.SetBinding(VisualElement.IsVisibleProperty, "NoCities");

							break;
						default:
							break;
					}
					
				} else {
					// Every non-list type ends up as an Entry inside a borderless transparent
					// Frame. MONEY adds a grid with a hidden masked twin, and WEBSITE and DOB add
					// text handlers.
					if (Stype.ToUpper() == "MONEY") {
						masked = new Entry();

						masked.SetBinding(Entry.TextProperty, "AddIn[" + key.key + "].StringValue");
						masked.SetBinding(Entry.IsEnabledProperty, "AddIn[" + key.key + "].Enabled");
						masked.IsVisible = false;

						// The visible entry takes free typing. The hidden masked entry overlays it
						// in the same grid cell and receives only the digits and decimal point, so "$1,250" becomes
						// "1250". Unfocusing before the write and refocusing after keeps the
						// masked entry's binding update separate from the keystroke.
						entry.TextChanged += (object s, TextChangedEventArgs e) => {
							masked.Unfocus();

							string result = "";
							if (!string.IsNullOrEmpty((entry.Text ?? ""))) {
								foreach (char c in entry.Text) {
									if (char.IsDigit(c)) {
										result += c;
									} else if (c.ToString() == CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator && !result.Contains(".")) {
										result += '.';
									}
								}
							}

							masked.Text = result;
							masked.Focus();
						};

						grid = new Grid();
						grid.HorizontalOptions = LayoutOptions.FillAndExpand;
						grid.VerticalOptions = LayoutOptions.FillAndExpand;

						// A horizontal ScrollView with no scrollbar lets a long amount scroll
						// sideways inside the fixed field width.
						var scroll = new ScrollView();
						scroll.HorizontalOptions = LayoutOptions.FillAndExpand;
						scroll.VerticalOptions = LayoutOptions.FillAndExpand;
						scroll.BackgroundColor = Color.Transparent;
						scroll.Orientation = ScrollOrientation.Horizontal;
						scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Never;						
						scroll.Content = entry;

						grid.Children.Add(scroll, 0, 0);
						grid.Children.Add(masked, 0, 0);

						frame = new Frame() {
							Padding = 0,
							BackgroundColor = Color.Transparent,								
							Content = grid,
						};
					} else if (Stype.ToUpper() == "WEBSITE") {
						// Text not starting with '[' is wrapped, so a pasted "abc" becomes
						// "[abc]", but a single typed character is replaced by "[" alone. Text
						// starting with '[' and not ending with ']' gets ']' appended, so "[a"
						// becomes "[a]". Each assignment raises TextChanged again, and the
						// re-entry stops once the text is bracketed.
						entry.TextChanged += (sender, e) => {
							if ((entry.Text?.Length ?? 0) > 0) {
								if (entry.Text[0] != '[') {
									if (entry.Text?.Length != 1) {
										entry.Text = "[" + entry.Text + "]";
									} else {
										entry.Text = "[";
									}
								} else if ((entry.Text?.Length ?? 0) > 1) {
									if (entry.Text.Substring(entry.Text.Length - 1).Substring(0, 1) != "]") {
										entry.Text += "]";
									}
								}
							}
						};

						frame = new Frame() {
							Padding = 0,
							BackgroundColor = Color.Transparent,
							Content = entry,
						};
					} else if (Stype.ToUpper() == "DOB") {						

						// Masks input toward the shape "NNN-NN-NNNN", at most 11 characters. Each
						// branch checks only the character just typed at a given length. Typing
						// "1234" becomes "123-4", and a dash is also inserted at index 6. Setting
						// Text inside the handler raises TextChanged again with the corrected
						// value.
						entry.TextChanged += (object s, TextChangedEventArgs e) => {
							var oldValue = e.OldTextValue ?? "";
							var newValue = e.NewTextValue ?? "";
							char c = new char();

							// A non-digit as the first character restores the previous text.
							if (newValue.Length == 1) {
								c = Convert.ToChar(newValue.Substring(0, 1));
								if (!Char.IsNumber(c)) {
									entry.Text = oldValue;
								}
							} else if (newValue.Length == 2) {
								c = Convert.ToChar(newValue.Substring(1, 1));
								if (!Char.IsNumber(c)) {
									entry.Text = newValue.Substring(0, 1);
								}
							} else if (newValue.Length == 4) {
								// At length 4 a typed '-' is kept as is, a digit gets a dash
								// inserted before it, and anything else cuts the text to its first
								// two characters.
								c = Convert.ToChar(newValue.Substring(3, 1));								
								if (c != '-') {
									if (Char.IsNumber(c)) {
										entry.Text = newValue.Substring(0, 3) + '-' + newValue.Substring(3, 1);
									} else {
										entry.Text = newValue.Substring(0, 2);
									}
								}
							} else if (newValue.Length == 5) {
								c = Convert.ToChar(newValue.Substring(4, 1));
								if (!Char.IsNumber(c)) {
									entry.Text = newValue.Substring(0, 4);
								}
							} else if (newValue.Length == 7) {
								c = Convert.ToChar(newValue.Substring(6, 1));
								if (c != '-') {
									if (Char.IsNumber(c)) {
										entry.Text = newValue.Substring(0, 6) + '-' + newValue.Substring(6, 1);
									} else {
										entry.Text = newValue.Substring(0, 5);
									}
								}
							} else if (newValue.Length == 8) {
								c = Convert.ToChar(newValue.Substring(7, 1));
								if (!Char.IsNumber(c)) {
									entry.Text = newValue.Substring(0, 7);
								}
							} else if (newValue.Length > 11) {
								entry.Text = oldValue;
							}
						};
						
						frame = new Frame() {
							Padding = 0,
							BackgroundColor = Color.Transparent,
							Content = entry,
						};

					} else {
						// NUMBER, INTEGER and POSITIVE change only the keyboard shown; nothing
						// here filters what is typed.
						if (Stype.ToUpper() == "NUMBER" || Stype.ToUpper() == "INTEGER" || Stype.ToUpper() == "POSITIVE") {
							((Entry)entry).Keyboard = Keyboard.Numeric;
						} else {
							((Entry)entry).Keyboard = Keyboard.Text;
						}
						frame = new Frame() {
							Padding = 0,
							BackgroundColor = Color.Transparent,
							Content = entry,
						};
					}

					// For MONEY both the visible entry and the hidden masked entry are bound to
					// the same StringValue path.
					input.Content = frame;

					entry.SetBinding(Entry.TextProperty, "AddIn[" + key.key + "].StringValue");								
					input.SetBinding(SfTextInputLayout.HintProperty, "AddIn[" + key.key + "].Label");
					input.SetBinding(SfTextInputLayout.ErrorTextProperty, "AddIn[" + key.key + "].Error");
					input.SetBinding(SfTextInputLayout.HasErrorProperty, "AddIn[" + key.key + "].HasError");
				}
				
				// frame stays null for list-backed types, so only the free-text fields receive
				// this background binding.
				frame?.SetBinding(VisualElement.BackgroundColorProperty, "Materialize_Secondary");

				var view = new MaterialView();
				view.StackOrientation = StackOrientation.Vertical;
				view.HorizontalOptions = LayoutOptions.Start;
				view.VerticalOptions = LayoutOptions.Start;
				view.BackgroundColor = Color.Transparent;				
				
				// ZIPCODES and CITY fields stack the free-text input above the picker with no
				// spacing, and their visibility bindings decide which one appears.
				if (entry_input != null) {
					var inputs = new StackLayout();
					inputs.Spacing = 0;
					inputs.Children.Add(entry_input);
					inputs.Children.Add(input);
					view.Content = inputs;
				} else {
					view.Content = input;
				}
								
				// The basis is relative to the row, so a width of 0.5 lets two default fields
				// share a line, 1 fills a line and 0.2 takes a fifth.
				FlexLayout.SetBasis(view, new FlexBasis((float)width, true));
				flex.Children.Add(view);
			}
			
			row1.Content = flex;
			
			return row1;
		}

	}
}
