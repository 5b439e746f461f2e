// The phone's screen as text: walks the Xamarin.Forms visual tree of what is visible (page, Shell tabs and flyout,
// popups) and makes one node per thing a user sees or touches. Build it on the UI thread.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using Rg.Plugins.Popup.Services;
using SignaturePad.Forms;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace AndroidHost
{
    /// <summary>One thing on the screen: a printed line (or null inside a row), the words that name it, and what a tap does.</summary>
    sealed class Node
    {
        public string Line, Text;
        public int Layer, Indent;
        public Element Target;
        public Action Tap;
        /// <summary>A list row: its texts are its inner nodes' texts (a row inside a row is not counted twice).</summary>
        public bool IsRow;
        public readonly List<string> Names = new List<string>();
    }

    sealed class ScreenModel
    {
        static readonly Assembly Core = typeof(Element).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> fieldsOf = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<ItemsView, Dictionary<object, View>> itemViews = new Dictionary<ItemsView, Dictionary<object, View>>();
        readonly Dictionary<Element, string> xNames = new Dictionary<Element, string>();
        readonly Dictionary<Element, Action> rowTaps = new Dictionary<Element, Action>();
        public readonly List<Node> Nodes = new List<Node>();
        int layer, indent, inRow;
        View topBar;
        bool inTopBar;

        /// <summary>The layer taps go to: the top popup, else the open flyout, else the page.</summary>
        public int ActiveLayer => Nodes.Count == 0 ? 0 : Nodes.Max(n => n.Layer);

        public ScreenModel()
        {
            var pages = Xamarin.Forms.Forms.VisiblePages;
            var page = Xamarin.Forms.Forms.CurrentPage;
            if (page == null) { Add(null, "(no page)"); return; }
            var shell = pages.OfType<Shell>().FirstOrDefault();
            string title = page.Title is { Length: > 0 } t ? t : shell?.CurrentItem?.Title;
            Add(page, $"== {title} == ({page.GetType().Name})");
            var toolbar = pages.SelectMany(p => p.ToolbarItems).Distinct().ToList();
            if (toolbar.Count > 0)
            {
                Add(null, "toolbar: " + string.Join(" ", toolbar.Select(i => "[" + ItemText(i) + "]")));
                foreach (var item in toolbar) Hidden(item, ItemText(item), () => ((IMenuItemController)item).Activate());
            }
            TopBar(pages.Select(p => Shell.GetTitleView(p) ?? NavigationPage.GetTitleView(p)).FirstOrDefault(v => v != null));
            if (shell?.CurrentItem is ShellItem shellItem) Tabs(shellItem.Items.ToList(), shellItem.CurrentItem, s => shellItem.CurrentItem = s);
            if (shell?.CurrentItem?.CurrentItem is ShellSection section) Tabs(section.Items.ToList(), section.CurrentItem, c => section.CurrentItem = c);
            // The title view (navigation bar or shell) is on screen too.
            if ((NavigationPage.GetTitleView(page) ?? Shell.GetTitleView(page)) is View titleView) Walk(titleView);
            Walk(page);

            layer = 1;
            if (shell != null && shell.FlyoutIsPresented)
            {
                Add(shell, "-- menu --");
                indent = 1;
                if (shell.FlyoutHeader is View header) Walk(header);
                if (shell.FlyoutContent is View content) Walk(content);
                else
                    foreach (var group in ((IShellController)shell).GenerateFlyoutGrouping())
                        foreach (var element in group)
                        {
                            string text = element is BaseShellItem b ? b.Title : (element as MenuItem)?.Text;
                            var node = Add(element, "> " + text, text);
                            node.Tap = () => ((IShellController)shell).OnFlyoutItemSelected(element);
                        }
                if (shell.FlyoutFooter is View footer) Walk(footer);
            }
            var flyoutPage = pages.OfType<FlyoutPage>().FirstOrDefault(f => f.IsPresented);
            if (flyoutPage != null) { indent = 0; Add(flyoutPage, "-- menu --"); indent = 1; Walk(flyoutPage.Flyout); }

            foreach (var popup in PopupNavigation.Instance.PopupStack)
            {
                layer++;
                indent = 0;
                Add(popup, $"-- popup{(string.IsNullOrEmpty(popup.Title) ? "" : " " + popup.Title)} -- ({popup.GetType().Name})");
                indent = 1;
                Walk(popup);
            }
        }

        /// <summary>A toolbar item's text, else its icon: a font glyph (as U+XXXX) or the image file's name.</summary>
        static string ItemText(ToolbarItem i) => !string.IsNullOrEmpty(i.Text) ? i.Text
            : i.IconImageSource is FontImageSource f ? f.Glyph : (i.IconImageSource as FileImageSource)?.File ?? "icon";

        /// <summary>The page's title view (the top bar's own buttons, e.g. icon-only search/add/filter) on one line; each part stays tappable.</summary>
        void TopBar(View titleView)
        {
            if (titleView == null) return;
            int start = Nodes.Count;
            topBar = titleView;
            inTopBar = true;
            Walk(titleView);
            inTopBar = false;
            var parts = Nodes.Skip(start).Where(n => n.Line != null).ToList();
            if (parts.Count == 0) return;
            Nodes.Insert(start, new Node { Line = "top bar: " + string.Join(" ", parts.Select(n => n.Line)), Layer = layer });
            foreach (var n in parts) n.Line = null;
        }

        void Tabs<T>(List<T> tabs, T current, Action<T> select) where T : BaseShellItem
        {
            if (tabs.Count < 2) return;
            Add(null, "tabs: " + string.Join(" | ", tabs.Select(s => Equals(s, current) ? "*" + s.Title + "*" : s.Title)));
            foreach (var tab in tabs) Hidden(tab, tab.Title, () => select(tab));
        }

        Node Add(Element target, string line, string text = null, params string[] names)
        {
            var node = new Node { Target = target, Line = inRow > 0 ? null : Glyphs(line), Text = Glyphs(text), Layer = layer, Indent = indent };
            foreach (var n in names.Prepend(text).Append(target == null ? null : NameOf(target)).Append((target as VisualElement)?.AutomationId))
                if (!string.IsNullOrWhiteSpace(n) && !node.Names.Contains(n.Trim())) node.Names.Add(n.Trim());
            if (target != null) node.Tap = TapOf(target);
            Nodes.Add(node);
            return node;
        }

        void Hidden(Element target, string text, Action tap) { var n = Add(target, null, text); n.Line = null; n.Tap = tap; }

        /// <summary>The x:Name of an element: its StyleId, else the field of a page or custom view that holds it.</summary>
        string NameOf(Element e) => !string.IsNullOrEmpty(e.StyleId) ? e.StyleId : xNames.TryGetValue(e, out var n) ? n : null;

        void LearnNames(Element owner)
        {
            var type = owner.GetType();
            if (type.Assembly == Core) return;
            if (!fieldsOf.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t.Assembly != Core; t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                        .Where(f => typeof(Element).IsAssignableFrom(f.FieldType) && !f.Name.Contains('<')));
                fieldsOf[type] = fields = list.ToArray();
            }
            foreach (var f in fields)
                if (f.GetValue(owner) is Element e && !xNames.ContainsKey(e)) xNames[e] = f.Name;
        }

        /// <summary>What a tap on the element does: the nearest button, tap gesture, command or list row at or above it.</summary>
        Action TapOf(Element e)
        {
            for (; e != null && !(e is Page); e = e.Parent)
            {
                if (e is VisualElement v && !v.IsEnabled) return null;
                if (rowTaps.TryGetValue(e, out var row)) return row;
                if (e is Button b) return () => b.SendClicked();
                if (e is ImageButton ib) return () => ((IButtonController)ib).SendClicked();
                if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap)
                    return () => tap.SendTapped(view);
                if (!(e is Entry) && e.GetType().GetProperty("Command")?.GetValue(e) is ICommand command)
                {
                    object parameter = e.GetType().GetProperty("CommandParameter")?.GetValue(e);
                    return () => { if (command.CanExecute(parameter)) command.Execute(parameter); };
                }
            }
            return null;
        }

        void Walk(Element e)
        {
            if (e == null || (e is VisualElement ve && !ve.IsVisible) || (e == topBar && !inTopBar)) return;
            LearnNames(e);
            switch (e)
            {
                case Button cb when cb.GetType().GetProperty("IsCheckable")?.GetValue(cb) is true && cb.GetType().GetProperty("IsChecked")?.GetValue(cb) is true:
                    // A checked toggle button (e.g. the day/week/month tabs of a dashboard).
                    Add(cb, "[" + (string.IsNullOrEmpty(cb.Text) ? NameOf(cb) ?? "button" : cb.Text) + "] (on)" + (cb.IsEnabled ? "" : " (disabled)"), cb.Text);
                    return;
                case ImageButton ic when NameOf(ic) == null && ic.AutomationId == null && (ic.Source is FontImageSource || ic.Source is FileImageSource):
                    // An icon-only image button: shown by its glyph (U+XXXX) or image file.
                    string icon = ic.Source is FontImageSource glyph ? glyph.Glyph : ((FileImageSource)ic.Source).File;
                    Add(ic, "[" + icon + "]", null, icon);
                    return;
                case WebView web:
                    string url = (web.Source as UrlWebViewSource)?.Url ?? ((web.Source as HtmlWebViewSource) != null ? "(html)" : "");
                    Add(web, "web page: " + url);
                    return;
                case Label l:
                    string text = l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text;
                    if (!string.IsNullOrWhiteSpace(text)) Add(l, text, text);
                    return;
                case Button b:
                    Add(b, "[" + (string.IsNullOrEmpty(b.Text) ? NameOf(b) ?? "button" : b.Text) + "]" + (b.IsEnabled ? "" : " (disabled)")
                        + (b.ImageSource is FileImageSource { File: { Length: > 0 } file } ? " (image " + System.IO.Path.GetFileName(file) + ")" : ""), b.Text);
                    return;
                case ImageButton ib:
                    Add(ib, "[" + (NameOf(ib) ?? ib.AutomationId ?? "image") + "]");
                    return;
                case InputView input when input is Entry || input is Editor || input is SearchBar:
                    string value = input is Entry { IsPassword: true } ? new string('*', input.Text?.Length ?? 0) : input.Text;
                    string placeholder = (input as Entry)?.Placeholder ?? (input as Editor)?.Placeholder ?? (input as SearchBar)?.Placeholder;
                    string hint = HintOf(input);
                    Add(input, $"{hint ?? placeholder ?? NameOf(input) ?? input.GetType().Name}: [{value}]", value, placeholder, hint, SiblingLabel(input));
                    return;
                case Switch s:
                    Add(s, $"{SiblingLabel(s) ?? NameOf(s) ?? "switch"}: ({(s.IsToggled ? "on" : "off")})", null, SiblingLabel(s));
                    return;
                case CheckBox c:
                    Add(c, $"[{(c.IsChecked ? "x" : " ")}] {SiblingLabel(c) ?? NameOf(c)}", null, SiblingLabel(c));
                    return;
                case Picker p:
                    Add(p, $"{p.Title ?? HintOf(p) ?? SiblingLabel(p) ?? NameOf(p) ?? "picker"}: <{(p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : "")}>",
                        null, p.Title, HintOf(p), SiblingLabel(p));
                    return;
                case DatePicker d:
                    Add(d, $"{SiblingLabel(d) ?? NameOf(d) ?? "date"}: <{d.Date.ToString(d.Format ?? "d")}>", null, SiblingLabel(d));
                    return;
                case ActivityIndicator a:
                    if (a.IsRunning) Add(a, "(busy)");
                    return;
                case SignaturePadView pad:
                    Add(pad, "signature pad: " + (pad.IsBlank ? "blank" : "signed"));
                    return;
                case View code when code.GetType().Name == "SfBarcode":
                    // A code the app shows (e.g. a login QR): printed as a camera would read it, to give back with scan.
                    string content = code.GetType().GetProperty("Text")?.GetValue(code) as string;
                    Add(code, "QR code: " + content, content);
                    return;
                case ZXingScannerView scanner:
                    Add(scanner, "camera scanner" + (scanner.IsScanning ? " (scanning)" : ""));
                    return;
                case ListView list:
                    int i = 0;
                    foreach (Cell cell in ((ITemplatedItemsView<Cell>)list).TemplatedItems)
                    {
                        int index = i++;
                        Row(cell is ViewCell vc ? vc.View : cell, () => list.NotifyRowTapped(index, cell));
                    }
                    return;
                case ItemsView items:
                    // Every item of the source gets a view, built once and kept in itemViews, so
                    // rows far down the list print and can be tapped without scrolling. On Android
                    // a CollectionView creates views only for the rows scrolled into sight and
                    // recycles them.
                    foreach (var item in items.ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>())
                        Row(ItemView(items, item), items is SelectableItemsView s2 && s2.SelectionMode != SelectionMode.None ? () => s2.SelectedItem = item : (Action)null);
                    return;
                case TextCell tc:
                    if (!string.IsNullOrEmpty(tc.Text)) Add(tc, tc.Text, tc.Text);
                    if (!string.IsNullOrEmpty(tc.Detail)) Add(tc, tc.Detail, tc.Detail);
                    return;
            }
            // A control made of buttons (segments, chips) beside its caption is named by that caption, for pick.
            if (e is ContentView cv && e.GetType().GetProperty("InputView") == null && SiblingLabel(cv) is string caption) Hidden(cv, caption, null);
            var children = ((IElementController)e).LogicalChildren;
            if ((e is Layout layout && BindableLayout.GetItemsSource(layout) != null) || e.GetType().Name == "VisualContainer")
                foreach (var child in children.ToList()) Row(child, null);
            else
                foreach (var child in children.ToList()) Walk(child);
        }

        /// <summary>A list row: its texts on one line; a tap on any of them (or the row) taps the row unless a button inside takes it.</summary>
        void Row(Element root, Action tap)
        {
            if (root is VisualElement v && !v.IsVisible) return;
            if (tap != null) rowTaps[root] = tap;
            int start = Nodes.Count;
            inRow++;
            Walk(root);
            inRow--;
            var texts = Nodes.Skip(start).Where(n => !n.IsRow).Select(n => n.Text).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
            if (texts.Count == 0) return;
            var row = new Node { IsRow = true, Target = root, Line = inRow > 0 ? null : "| " + string.Join(" | ", texts), Text = string.Join(" ", texts), Layer = layer, Indent = indent, Tap = tap ?? TapOf(root) };
            row.Names.Add(string.Join(" | ", texts));
            Nodes.Insert(start, row);
        }

        View ItemView(ItemsView items, object item)
        {
            if (!itemViews.TryGetValue(items, out var views)) itemViews[items] = views = new Dictionary<object, View>();
            if (views.TryGetValue(item, out var view)) return view;
            var template = items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : items.ItemTemplate;
            view = template?.CreateContent() as View ?? new Label { Text = item?.ToString() };
            view.BindingContext = item;
            view.Parent = items;
            return views[item] = view;
        }

        /// <summary>The hint of an input layout (e.g. SfTextInputLayout) around the view.</summary>
        static string HintOf(Element e)
        {
            for (int i = 0; i < 4 && e != null; i++, e = e.Parent)
                if (e.GetType().GetProperty("Hint")?.GetValue(e) is string { Length: > 0 } hint) return hint;
            return null;
        }

        /// <summary>The text of the label just before the view in its layout.</summary>
        static string SiblingLabel(View v)
        {
            if (!(v.Parent is Layout<View> layout)) return null;
            int i = layout.Children.IndexOf(v);
            return i > 0 && layout.Children[i - 1] is Label { IsVisible: true } l && !string.IsNullOrWhiteSpace(l.Text) ? l.Text : null;
        }

        public static bool Matches(Node n, string query, bool exact) =>
            n.Names.Any(name => exact ? string.Equals(Norm(name), query, StringComparison.OrdinalIgnoreCase)
                                      : Norm(name).Contains(query, StringComparison.OrdinalIgnoreCase));

        public static string Norm(string s) => string.Join(" ", Glyphs(s ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));

        /// <summary>An icon font's glyph (private use area) shows and is tapped as U+XXXX.</summary>
        static string Glyphs(string s) => s == null ? null : string.Concat(s.Select(c => c >= '\ue000' && c <= '\uf8ff' ? $"U+{(int)c:X4}" : c.ToString()));
    }
}
