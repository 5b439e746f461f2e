/*
 * Extends the Xamarin.Forms picker so that a bound list of any objects becomes ChoicePickerItem
 * entries, each with a value string, a display text and the source object. It keeps the selection
 * in step across SelectedIndex, SelectedValue, SelectedObject and Text, or, in multi-choice mode,
 * across SelectedIndexes, SelectedValues and SelectedObjects. ResetChoice builds the entries from
 * DataSource. It hands them either to the native picker as ItemsSource or, in extended mode, to a
 * lazily created MultiChoicePicker popup, filling Items with plain display strings.
 * Bindable-property callbacks forward new values into the CLR setters, which call SetValue again,
 * and the shared changing flag stops these round trips and the selection handlers from feeding
 * back into each other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Syvatec.Forms.Models;
using Syvatec.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace Syvatec.Forms.Views
{
    public class ChoicePicker : Xamarin.Forms.Picker
    {
        /// <summary>
        /// Five properties (DataSource, SelectedValue, MultiChoice, SelectedIndexes and
        /// SelectedValues) have propertyChanged callbacks that route binding updates through their
        /// CLR setters. The other properties here have none, so a value a binding writes into them
        /// is stored without running the extra logic in their setters.
        /// </summary>
        public static readonly BindableProperty DataSourceProperty =
            BindableProperty.Create(propertyName: nameof(DataSource), typeof(IList), typeof(ChoicePicker),
                defaultBindingMode: BindingMode.TwoWay, propertyChanged: DataSourceValueChanged);

        public static readonly BindableProperty SelectedValueProperty = BindableProperty.Create(
            propertyName: nameof(SelectedValue), typeof(string), typeof(ChoicePicker),
            defaultBindingMode: BindingMode.TwoWay, propertyChanged: SelectedValueChanged);

        public static readonly BindableProperty SelectedObjectProperty = BindableProperty.Create(
            propertyName: nameof(SelectedObject), typeof(object), typeof(ChoicePicker),
            defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Registered under the name "SelectedIfOnlyOne", matching the CLR property rather than the
        /// field name. It defaults to true, so a list with exactly one entry gets it selected
        /// unless AllowEmpty is set.
        /// </summary>
        public static readonly BindableProperty AllowSelectedIfOnlyOneProperty = BindableProperty
            .Create(propertyName: "SelectedIfOnlyOne", typeof(bool), typeof(ChoicePicker), true);

        public static readonly BindableProperty AllowEmptyProperty =
            BindableProperty.Create(propertyName: nameof(AllowEmpty), typeof(bool), typeof(ChoicePicker), false);

        /// <summary>
        /// OneWayToSource: the picker pushes the selected display text, or the comma-joined texts
        /// in multi-choice mode, out to the binding source and never reads it back.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create(propertyName: nameof(Text),
            typeof(string), typeof(ChoicePicker), null, BindingMode.OneWayToSource);

        public static readonly BindableProperty ExtendedPickerProperty = BindableProperty
            .Create(propertyName: nameof(ExtendedPicker), typeof(bool), typeof(ChoicePicker), false);

        public static readonly BindableProperty MultiChoiceProperty = BindableProperty.Create(
            propertyName: nameof(MultiChoice), typeof(bool), typeof(ChoicePicker), false,
            propertyChanged: MultiChoiceValueChanged);

        public static readonly BindableProperty SelectedIndexesProperty = BindableProperty.Create(
            propertyName: nameof(SelectedIndexes), typeof(int[]), typeof(ChoicePicker),
            defaultBindingMode: BindingMode.TwoWay, propertyChanged: SelectedIndexesValueChanged);

        public static readonly BindableProperty SelectedValuesProperty = BindableProperty.Create(
            propertyName: nameof(SelectedValues), typeof(string[]), typeof(ChoicePicker),
            defaultBindingMode: BindingMode.TwoWay, propertyChanged: SelectedValuesValueChanged);

        public static readonly BindableProperty SelectedObjectsProperty =
            BindableProperty.Create(propertyName: nameof(SelectedObjects), typeof(object[]), typeof(ChoicePicker),
                defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Backing field for Popup, created on first use, so a picker that never goes extended
        /// never builds a popup.
        /// </summary>
        private MultiChoicePicker popup;
        /// <summary>
        /// Re-entrancy guard shared by the setters, the SelectedIndexChanged handler and the
        /// popup's SelectionChanged handler. While it is true, setters store values without
        /// resolving them into indexes, and the index handler returns at once.
        /// </summary>
        private bool changing;
        private string _choicesBindingName;
        private IValueConverter _converter;

        /// <summary>
        /// True only when ResetChoice itself switched ExtendedPicker on because the list grew past
        /// MultiChoicePicker.FilterItemsCount. It lets ResetChoice switch back off for a shorter
        /// list without undoing an ExtendedPicker value set from outside.
        /// </summary>
        private bool AutomaticExtended;

        private MultiChoicePicker Popup
        {
            get
            {
                if (popup == null) popup = CreatePopup();
                return popup;
            }
        }

        public ChoicePicker()
        {
            SelectedIndexChanged += ChoicePicker_SelectedIndexChanged;
            Focused += ChoicePicker_Focused;
            // On iOS the picker commits SelectedIndex only when the user finishes picking, so the
            // selection handler runs once per choice rather than on every wheel movement.
            this.On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUpdateMode(UpdateMode.WhenFinished);
        }

        /// <summary>
        /// In extended mode the native picker's focus is dropped straight away, and the Focus
        /// method below opens the popup instead.
        /// </summary>
        private void ChoicePicker_Focused(object sender, FocusEventArgs e)
        {
            if (ExtendedPicker)
            {
                Unfocus();
                Focus();
            }
        }

        ~ChoicePicker()
        {
            // The finalizer thread runs this once the page holding the picker is gone: clearing the
            // bindable properties here raised SelectedIndexChanged and binding updates for that dead
            // page (its handlers then posted server calls to the UI thread), so only plain fields go.
            popup = null;
            _converter = null;
        }

        /// <summary>
        /// Hides Picker.Focus. In extended mode it shows the popup after resetting its title and
        /// filter and marking the entries of the current selection. In multi-choice mode that means
        /// each entry of SelectedIndexes, where null counts as none and -1 is skipped; otherwise it
        /// means SelectedIndex. The indexes are used directly as positions in the popup's
        /// ItemsSource.
        /// </summary>
        public new void Focus()
        {
            if (!ExtendedPicker)
            {
                base.Focus();
                return;
            }

            Popup.ViewModel.Title = Title;
            Popup.ViewModel.Filter(null);
            foreach (ChoicePickerItem item in Popup.ViewModel.ItemsSource)
            {
                item.Selected = false;
            }

            if (MultiChoice)
            {
                foreach (int selectedIndex in SelectedIndexes ?? new int[0])
                {
                    if (selectedIndex != -1)
                        Popup.ViewModel.ItemsSource[selectedIndex].Selected = true;
                }
            }
            else
            {
                if (SelectedIndex != -1)
                    Popup.ViewModel.ItemsSource[SelectedIndex].Selected = true;
            }

            Popup.Show();
        }

        /// <summary>
        /// Mirrors a native index change into SelectedObject, SelectedValue and Text. SetValue on
        /// SelectedValueProperty fires SelectedValueChanged, and that setter call returns early
        /// because changing is set, so the value is not resolved back into an index. With an empty
        /// DataSource nothing is mirrored.
        /// </summary>
        private void ChoicePicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (changing) return;
            if (DataSource != null && DataSource.Count > 0)
            {
                changing = true;

                SetValue(SelectedObjectProperty, SelectedIndex != -1 ? Choices[SelectedIndex].Object : null);
                SetValue(SelectedValueProperty, SelectedIndex != -1 ? Choices[SelectedIndex].Value : null);
                Text = SelectedIndex != -1 ? Choices[SelectedIndex].DisplayText : null;
                changing = false;
            }

            // Passes the index on to the popup. This is skipped, like everything else here, when
            // changing is set, so changes that start in the popup are not echoed back to it.
            if (ExtendedPicker)
            {
                Popup.SetSelectedIndex(SelectedIndex);
            }
        }

        /// <summary>
        /// Returns the entries built by ResetChoice: the picker's ItemsSource in normal mode, or
        /// the popup's Items in extended mode, where ResetChoice moves the list and clears
        /// ItemsSource. Either cast yields null if the list is not a List&lt;ChoicePickerItem&gt;,
        /// and callers using ?. then find no match.
        /// </summary>
        public List<ChoicePickerItem> Choices
        {
            get
            {
                if (!ExtendedPicker)
                {
                    return ItemsSource as List<ChoicePickerItem>;
                }
                else
                {
                    return Popup.ViewModel.Items as List<ChoicePickerItem>;
                }
            }
        }

        // Bindings reach this setter through DataSourceValueChanged with the value already stored,
        // so the weaver's equality check must not skip the rebuild of the choices.
        [PropertyChanged.DoNotCheckEquality]
        public IList DataSource
        {
            get { return (IList) GetValue(DataSourceProperty); }
            set
            {
                if (changing) return;
                // SetValue fires DataSourceValueChanged, which calls this setter again; the flag
                // makes that nested call return instead of rebuilding twice.
                changing = true;
                SetValue(DataSourceProperty, value);
                changing = false;
                // A null or empty source clears the native items and the popup here, because
                // ResetChoice returns early on such a source and would leave the old entries
                // shown.
                if (value == null || value.Count == 0)
                {
                    ItemsSource = null;
                    Items.Clear();
                    if (ExtendedPicker)
                    {
                        Popup.ViewModel.Reset();
                        Popup.ViewModel.ItemsSource = null;
                    }

                    return;
                }

                ResetChoice();
            }
        }

        /// <summary>
        /// Runs only when the stored value actually changed, and sends bound sources through the
        /// same rebuild as direct assignment.
        /// </summary>
        private static void DataSourceValueChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var picker = (ChoicePicker) bindable;
            var value = (IList) newValue;
            picker.DataSource = value;
        }

        public bool ExtendedPicker
        {
            get { return (bool) GetValue(ExtendedPickerProperty); }
            set
            {
                SetValue(ExtendedPickerProperty, value);
            }
        }
        
        /// <summary>
        /// Builds the popup and subscribes its selection handler; it is reached only through the
        /// Popup getter.
        /// </summary>
        private MultiChoicePicker CreatePopup()
        {
            popup = new MultiChoicePicker();
            popup.SelectionChanged += (s, e) =>
            {
                if (!e.IsMultiChoice)
                {
                    if (DataSource != null && DataSource.Count > 0)
                    {
                        changing = true;

                        SetValue(SelectedObjectProperty,
                            e.SelectedIndex != -1 ? Choices[e.SelectedIndex].Object : null);
                        SetValue(SelectedValueProperty,
                            e.SelectedIndex != -1 ? Choices[e.SelectedIndex].Value : null);
                        Text = e.SelectedIndex != -1 ? Choices[e.SelectedIndex].DisplayText : null;
                        // Set last and under changing, so ChoicePicker_SelectedIndexChanged
                        // returns early and does not push the index back into the popup.
                        SelectedIndex = e.SelectedIndex;
                        changing = false;
                    }
                }
                else
                {
                    // Collects value, object and text for each selected index, in the order the
                    // popup reports them.
                    var values = new List<string>();
                    var objects = new List<object>();
                    var texts = new List<string>();
                    foreach (var i in e.SelectedIndexes)
                    {
                        values.Add(Choices[i].Value);
                        objects.Add(Choices[i].Object);
                        texts.Add(Choices[i].DisplayText);
                    }

                    // With changing set, the SelectedObjects and SelectedValues setters only store
                    // their arrays. The SelectedIndexes setter has no such check, so it passes the
                    // indexes back to the popup.
                    changing = true;
                    SelectedObjects = objects.ToArray();

                    SelectedValues = values.ToArray();
                    Text = string.Join(", ", texts);
                    SelectedIndexes = e.SelectedIndexes;
                    if (SelectedIndexes.Length == 0)
                    {
                        SetValue(SelectedValueProperty, null);
                        SelectedIndex = -1;
                    }
                    else
                    {
                        // Example: indexes [2, 5] with values "A", "B" and texts "Alpha", "Beta"
                        // give SelectedValue "A, B", Text "Alpha, Beta", Items[2] replaced by
                        // "Alpha, Beta" so the closed picker shows the whole selection, and
                        // SelectedIndex 2.
                        SetValue(SelectedValueProperty, string.Join(", ", SelectedValues));
                        var ind = SelectedIndexes[0];
                        Items[ind] = Text;
                        SelectedIndex = ind;
                    }

                    changing = false;
                }
            };

            return popup;
        }

        /// <summary>
        /// Turning this on forces extended mode and switches the popup to multiple selection.
        /// Turning it off only stores false and leaves both as they are. Entries built earlier keep
        /// their MultiChoice flag until ResetChoice runs again.
        /// </summary>
        public bool MultiChoice
        {
            get { return (bool) GetValue(MultiChoiceProperty); }
            set
            {
                SetValue(MultiChoiceProperty, value);
                if (value)
                {
                    if (!ExtendedPicker) ExtendedPicker = true;
                    Popup.MultiChoice = true;
                }
            }
        }

        [PropertyChanged.DoNotCheckEquality]
        public string SelectedValue
        {
            get { return (string) GetValue(SelectedValueProperty); }
            set
            {
                // SetValue fires SelectedValueChanged, which calls this setter again; the flag
                // makes that nested call return, so the value is resolved only once.
                if (changing) return;
                changing = true;
                SetValue(SelectedValueProperty, value);
                changing = false;
                if (!changing && DataSource != null)
                {
                    // In multi-choice mode the value is a ", "-separated list. For example, "A, C"
                    // selects the first entries whose Value is "A" and "C", and values with no
                    // entry are dropped.
                    if (MultiChoice)
                    {
                        var indexes = new List<int>();
                        var texts = new List<string>();

                        if (value != null)
                        {
                            foreach (var array_value in value.Split(", ",StringSplitOptions.RemoveEmptyEntries))
                            {
                                var item = Choices?.Where(i => i.Value == array_value).FirstOrDefault();
                                if (item != null)
                                {
                                    indexes.Add(Choices?.IndexOf(item) ?? -1);
                                    texts.Add(item.DisplayText);
                                }
                            }

                            // Under changing, the SelectedIndex assignments below do not let the
                            // index handler overwrite the joined SelectedValue, such as "A, C",
                            // with the single Value of the first entry.
                            changing = true;
                            Text = string.Join(", ", texts);
                            SelectedIndexes = indexes.ToArray();
                            if (SelectedIndexes.Length != 0)
                            {
                                var ind = SelectedIndexes[0];
                                Items[ind] = Text;
                                SelectedIndex = ind;
                            }
                            else
                            {
                                SelectedIndex = -1;
                            }

                            changing = false;
                        }
                        else
                        {
                            // Runs without the flag, so if the index actually changes, the index
                            // handler also clears SelectedObject and Text.
                            SelectedIndexes = null;
                            SelectedIndex = -1;
                        }
                    }
                    else
                    {
                        // Selects the first entry with an equal Value, else -1. With AllowEmpty
                        // the blank entry has a null Value, so a null value selects index 0.
                        var ch = Choices?.Where(i => i.Value == value).FirstOrDefault();
                        if (ch != null)
                        {
                            SelectedIndex = Choices?.IndexOf(ch) ?? -1;
                        }
                        else
                        {
                            SelectedIndex = -1;
                        }
                    }
                }
            }
        }

        private static void SelectedValueChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var picker = (ChoicePicker) bindable;
            var value = (string) newValue;
            picker.SelectedValue = value;
        }

        private static void MultiChoiceValueChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var picker = (ChoicePicker) bindable;
            picker.MultiChoice = (bool) newValue;
        }

        private static void SelectedIndexesValueChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var picker = (ChoicePicker) bindable;
            picker.SelectedIndexes = (int[]) newValue;
        }

        /// <summary>
        /// Forwards only once Choices exists, since the setter looks values up in Choices without a
        /// null check; before that the array is only stored.
        /// </summary>
        private static void SelectedValuesValueChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var picker = (ChoicePicker) bindable;
            if (picker.Choices != null)
                picker.SelectedValues = (string[]) newValue;
        }

        public object SelectedObject
        {
            get { return GetValue(SelectedObjectProperty); }
            set
            {
                SetValue(SelectedObjectProperty, value);
                // Skipped under changing, when the handlers store the object for an index they
                // already hold.
                if (!changing)
                {
                    if (value != null)
                    {
                        // A ChoicePickerItem taken from Choices, or the data object it wraps,
                        // selects its entry. Any other object resolves to index -1.
                        SelectedIndex = Choices?.FindIndex(c => ReferenceEquals(c, value) || Equals(c.Object, value)) ?? -1;
                    }
                    else
                    {
                        SelectedIndex = -1;
                    }
                }
            }
        }

        public bool SelectedIfOnlyOne
        {
            get { return (bool) GetValue(AllowSelectedIfOnlyOneProperty); }
            set { SetValue(AllowSelectedIfOnlyOneProperty, value); }
        }

        public bool AllowEmpty
        {
            get { return (bool) GetValue(AllowEmptyProperty); }
            // Rebuilds the entries so the blank first entry is added or removed; it is only added
            // when MultiChoice is off.
            set
            {
                SetValue(AllowEmptyProperty, value);
                ResetChoice();
            }
        }

        public string Text
        {
            get { return (string) GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// A plain field rather than a bindable property; each assignment raises PropertyChanged
        /// and rebuilds the entries with the new display rule.
        /// </summary>
        public string ChoicesBindingName
        {
            get { return _choicesBindingName; }
            set
            {
                _choicesBindingName = value;
                OnPropertyChanged(nameof(ChoicesBindingName));
                ResetChoice();
            }
        }

        /// <summary>
        /// ConvertBack turns each source object into its value string, with DataSource as the
        /// parameter and the invariant culture; when the converter is absent or returns null,
        /// ToString is used. It also supplies the display text when ChoicesBindingName names no
        /// property.
        /// </summary>
        public IValueConverter Converter
        {
            get { return _converter; }
            set
            {
                _converter = value;
                OnPropertyChanged(nameof(Converter));
                ResetChoice();
            }
        }

        /// <summary>
        /// Picks the display text by the form of ChoicesBindingName. A null or empty name uses
        /// ToString. "." formats DynamicObject and jsonRecord items as "code - description".
        /// "Items[name]" splits into ["Items", "name", ""] and reads that key from a DynamicObject.
        /// Any other name is read by reflection. Cases that fit none of these return "n/d". Items
        /// must be non-null on the ToString and reflection paths.
        /// </summary>
        private string GetDisplayText(object item)
        {
            if (!string.IsNullOrEmpty(ChoicesBindingName))
            {
                if (ChoicesBindingName == ".")
                {
                    if (item is DynamicObject obj)
                    {
                        return $"{obj["code"]} - {obj["description"]}";
                    }
                        
                    if (item is jsonRecord rec)
                    {
                        return $"{rec.code} - {rec.description}";
                    }
                }
                else if (ChoicesBindingName.Contains("["))
                {
                    var arr = ChoicesBindingName.Split('[', ']');
                    if (arr[0] == "Items")
                    {
                        DynamicObject o = item as DynamicObject;
                        if (o != null)
                        {
                            return $"{o[arr[1]]}";
                        }
                    }
                }
                else
                {
                    PropertyInfo propInfo = item.GetType().GetProperty(ChoicesBindingName);

                    if (propInfo == null)
                    {
                        return (string)(_converter?.ConvertBack(item, typeof(string), DataSource, CultureInfo.InvariantCulture)) ??
                               item.ToString();
                    }
                    else
                    {
                        // The property value is cast, so the property must hold a string or null;
                        // any other type throws InvalidCastException.
                        return (string) (propInfo.GetValue(item));
                    }
                }
            }
            else
            {
                return item.ToString();
            }

            return "n/d";
        }

        /// <summary>
        /// Rebuilds the entries from DataSource and re-applies the selection by value. The order
        /// matters: build the list, install it, choose normal or extended mode by size, move the
        /// list to the popup if extended, restore the saved value, then auto-select a lone entry.
        /// </summary>
        private void ResetChoice()
        {
            if (DataSource == null || DataSource.Count == 0)
            {
                return;
            }

            var list = new List<ChoicePickerItem>(DataSource.Count);
            // In single mode with AllowEmpty, a blank entry with null value and object goes first,
            // shifting every source item up by one index.
            if (AllowEmpty && !MultiChoice)
                list.Add(new ChoicePickerItem()
                {
                    Value = null,
                    DisplayText = string.Empty,
                    Object = null,
                    MultiChoice = false
                });
            foreach (object item in DataSource)
            {
                string value = (string) (_converter?.ConvertBack(item, typeof(string), DataSource, CultureInfo.InvariantCulture)) ?? item.ToString();
                string displayText = GetDisplayText(item);
                list.Add(new ChoicePickerItem()
                {
                    Value = value,
                    DisplayText = displayText,
                    Object = item,
                    MultiChoice = MultiChoice
                });
            }
            // Read before the new list is installed, so the earlier selection can be looked up by
            // value among the new entries.
            string selectedValue = SelectedValue;
            ItemsSource = list;
            ItemDisplayBinding = new Binding()
            {
                Path = "DisplayText"
            };

            // The count includes the blank entry. Growing past MultiChoicePicker.FilterItemsCount
            // switches to the popup; shrinking back returns to the native picker only if that
            // switch was automatic.
            if (!ExtendedPicker && ItemsSource.Count > MultiChoicePicker.FilterItemsCount)
            {
                AutomaticExtended = true;
                ExtendedPicker = true;
            }
            else if (AutomaticExtended && ItemsSource.Count <= MultiChoicePicker.FilterItemsCount)
            {
                AutomaticExtended = false;
                ExtendedPicker = false;
            }

            // The popup takes the list and ItemsSource is cleared, so Items can be filled with
            // display strings directly; from here on, Choices reads the popup's list.
            if (ExtendedPicker)
            {
                Popup.ViewModel.Reset();
                Popup.ViewModel.ItemsSource = ItemsSource as IList<ChoicePickerItem>;
                ItemsSource = null;
                foreach (var item in Popup.ViewModel.ItemsSource)
                {
                    Items.Add(item.DisplayText);
                }
            }

            if (selectedValue != null)
            {
                if (MultiChoice)
                {
                    // Multi-choice values are kept as one ", "-joined string, so they are split
                    // back into an array: "A, B" becomes ["A", "B"], which SelectedValues resolves
                    // to indexes.
                    SelectedValues = selectedValue?.Split(", ", StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    SelectedValue = selectedValue;
                }
            }

            // A list with exactly one entry is selected outright when SelectedIfOnlyOne is on and
            // AllowEmpty is off; in multi-choice mode new int[1] is the array {0}. This runs after
            // the restore, so it also selects the entry when a saved value matched nothing.
            if (DataSource != null && Choices.Count == 1 && SelectedIfOnlyOne && !AllowEmpty && Choices[0] != null)
            {
                if (MultiChoice)
                {
                    SelectedIndexes = new int[1];
                }
                else
                {
                    SelectedIndex = 0;
                }
            }
        }


        /// <summary>
        /// Resolves each value to the index of the first entry with an equal Value and hands the
        /// indexes to SelectedIndexes. Unmatched values are dropped, and a repeated value gives a
        /// repeated index. A null array, or one set under changing, is only stored; otherwise
        /// Choices must not be null.
        /// </summary>
        public string[] SelectedValues
        {
            get { return (string[]) GetValue(SelectedValuesProperty); }
            set
            {
                SetValue(SelectedValuesProperty, value);
                if (!changing && value != null)
                {
                    var indexes = new List<int>();
                    foreach (var selected_value in value)
                    {
                        var item = Choices.Where(i => i.Value == selected_value).FirstOrDefault();
                        if (item != null)
                        {
                            int index = Choices.IndexOf(item);
                            if (index != -1)
                            {
                                indexes.Add(index);
                            }
                        }
                    }

                    SelectedIndexes = indexes.ToArray();
                }
            }
        }

        public object[] SelectedObjects
        {
            get { return (object[]) GetValue(SelectedObjectsProperty); }
            set
            {
                SetValue(SelectedObjectsProperty, value);
                // Null elements and objects with no entry are skipped; a null array, or one set
                // under changing, is only stored.
                if (!changing && value != null)
                {
                    var indexes = new List<int>();
                    // Elements are ChoicePickerItem instances, matched by reference against
                    // Choices, or the data objects those entries wrap.
                    foreach (object item in value)
                    {
                        if (item != null)
                        {
                            int index = Choices.FindIndex(c => ReferenceEquals(c, item) || Equals(c.Object, item));
                            if (index != -1)
                            {
                                indexes.Add(index);
                            }
                        }
                    }

                    SelectedIndexes = indexes.ToArray();
                }
            }
        }
        
        /// <summary>
        /// Stores the array and hands it to the popup, creating the popup if needed, even while
        /// changing is set. It does not touch SelectedIndex, SelectedValues or Text.
        /// </summary>
        public int[] SelectedIndexes
        {
            get { return (int[]) GetValue(SelectedIndexesProperty); }
            set
            {
                SetValue(SelectedIndexesProperty, value);
                Popup.SetSelectedIndexes(value);
            }
        }
    }
}
