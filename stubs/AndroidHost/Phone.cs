// Plays the phone: boots the app's MainActivity on the Android stand-in (stubs/Android), runs typed commands as a
// user's touches and the device's readers, and prints the screen. The program and the tests both use it.
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content.PM;
using Android.Views.InputMethods;
using Honeywell.AIDC.CrossPlatform;
using Plugin.Fingerprint;
using Plugin.Media;
using Plugin.NFC;
using Rg.Plugins.Popup.Services;
using SignaturePad.Forms;
using Symbol.XamarinEMDK;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;
using XForms = Xamarin.Forms.Forms;

namespace AndroidHost
{
    public sealed class Phone : IDisposable
    {
        public const string Help =
@"Commands (one a line; names and texts match ignoring case, first exactly, else as a part):
  screen                     print the screen again
  tap <text or name>         tap a button, toolbar item, tab, menu item, list row or a tappable text
  tap outside                tap the dimmed area around the top popup
  type <field> <text>        type into an entry/editor/search bar (its x:Name, placeholder, hint or label),
                             then press the keyboard's Done key (Completed / search)
  pick <name> <item>         choose an item of a picker, a date, or a segment/chip of a named control
  toggle <name>              flip a switch or check box
  menu [item]                open the flyout menu (and tap an item of it)
  back                       the Back key (a dialog is cancelled first)
  answer <button or value>   answer the open alert, action sheet or prompt; the fingerprint request
                             (yes/no); the photo picker (a file path, or cancel)
  scan <code>                the device's barcode reader (or the camera scanner on screen) reads a code
  nfc [text | @last]         a tag comes near: with this text, blank (to write), or the last tag again
  sign                       a finger draws a stroke on the signature pad on screen
  pull                       pull the list on screen down to refresh
  sleep / wake               the app goes to the background / comes back
  wait <seconds>             let time pass, then print the screen
  help                       this text
  quit                       close the app (end of input does the same)";

        static Phone booted;
        readonly string device;
        readonly List<string> errors = new List<string>();
        Activity activity;
        DateTime mark = DateTime.UtcNow;
        int uriMark, intentMark, installMark, errorMark, handlerMark;
        ITagInfo lastTag;
        int tags;

        Phone(string device) { this.device = device; }

        /// <summary>True once the app has been closed (quit or Dispose).</summary>
        public bool IsOff { get; private set; }

        /// <summary>
        /// Boots the phone: the device kind sets the maker and model that the app's start reads, the data folder becomes
        /// the app's private folder, then the activity (by default AlreRa.Droid.MainActivity) is created, started and
        /// resumed on the UI thread. One process plays one phone: a second Boot throws.
        /// </summary>
        public static Phone Boot(string dataFolder = null, string device = "camera", Type activityType = null)
        {
            lock (typeof(Phone))
            {
                if (booted != null) throw new InvalidOperationException("This process has booted a phone already: one process plays one phone.");
                device = (device ?? "camera").ToLowerInvariant();
                switch (device)
                {
                    case "honeywell": DeviceStandIn.Manufacturer = "Honeywell"; DeviceStandIn.Model = "CT40"; break;
                    case "zebra": DeviceStandIn.Manufacturer = "Zebra Technologies"; DeviceStandIn.Model = "TC52"; break;
                    case "camera": break;
                    default: throw new ArgumentException("device is honeywell, zebra or camera, not " + device);
                }
                HoneywellStandIn.HasScanner = device == "honeywell";
                ZebraStandIn.HasEmdk = device == "zebra";
                if (dataFolder != null) DeviceStandIn.AppDataDirectory = Path.GetFullPath(dataFolder);
                Directory.CreateDirectory(DeviceStandIn.AppDataDirectory);
                // On Android an app's documents folder (SpecialFolder.MyDocuments) lies in its own data folder.
                Directory.CreateDirectory(Path.Combine(DeviceStandIn.AppDataDirectory, "Documents"));
                System.Environment.SetEnvironmentVariable("HOME", DeviceStandIn.AppDataDirectory);
                activityType ??= FindMainActivity();
                var phone = booted = new Phone(device);
                XForms.UnhandledException += ex => { lock (phone.errors) phone.errors.Add(ex.GetType().Name + ": " + ex.Message); };
                XForms.Invoke(() =>
                {
                    phone.activity = (Activity)Activator.CreateInstance(activityType);
                    phone.activity.PerformCreate(null);
                    phone.activity.PerformStart();
                    phone.activity.PerformResume();
                });
                phone.Settle();
                return phone;
            }
        }

        static Type FindMainActivity()
        {
            Assembly head;
            try { head = Assembly.Load("AlreRa.Droid"); }
            catch (Exception ex) { throw new InvalidOperationException("The app's Android head (AlreRa.Droid) is not built: " + ex.Message); }
            return head.GetType("AlreRa.Droid.MainActivity") ?? throw new InvalidOperationException(
                "AlreRa.Droid.MainActivity is not in the build yet: AlreRa.Droid/AlreRa.Droid.csproj keeps it out (ItemGroup NotYetBuilt) while App does not compile.");
        }

        /// <summary>Runs one command line, lets the UI settle and returns the screen (after a "! ..." line when the command failed).</summary>
        public string Run(string command)
        {
            string line = ScreenModel.Norm(command);
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant(), rest = space < 0 ? "" : line.Substring(space + 1);
            if (verb == "help") return Help;
            if (IsOff) return "! the app is closed";
            Mark();
            string message;
            try { message = Do(verb, rest); }
            catch (Exception ex) { message = (ex is TargetInvocationException t ? t.InnerException : ex).Message; }
            if (IsOff || activity.IsFinishing) { IsOff = true; return (message == null ? "" : "! " + message + "\n") + "(the app is closed)"; }
            Settle();
            string screen = Screen();
            return message == null ? screen : "! " + message + "\n" + screen;
        }

        string Do(string verb, string rest)
        {
            switch (verb)
            {
                case "": case "screen": return null;
                case "tap":
                    if (XForms.Dialogs.Count > 0) return "a dialog is open: answer it";
                    if (rest.Equals("outside", StringComparison.OrdinalIgnoreCase))
                        return XForms.Invoke(() => { var top = PopupNavigation.Instance.PopupStack.LastOrDefault(); top?.SendBackgroundClick(); return top == null ? "no popup is open" : null; });
                    return XForms.Invoke(() =>
                    {
                        var model = new ScreenModel();
                        var node = Find(model, rest, n => n.Tap != null) ?? Find(model, rest, n => true);
                        if (node == null) return $"no \"{rest}\" on the screen";
                        if (node.Tap == null) return $"\"{rest}\" does nothing when tapped";
                        node.Tap();
                        return null;
                    });
                case "type":
                    InputMethodManager.Shown = true;
                    return WithTarget(rest, n => n.Target is InputView, (node, text) =>
                    {
                        var input = (InputView)node.Target;
                        // The whole text is set in one assignment, so TextChanged fires once with
                        // the full value and any text already in the field is replaced. A user
                        // typing on a device keyboard changes the text one key at a time and edits
                        // at the cursor.
                        input.Text = text;
                        if (input is Entry entry) entry.SendCompleted();
                        else if (input is Editor editor) editor.SendCompleted();
                        else if (input is SearchBar bar) ((ISearchBarController)bar).OnSearchButtonPressed();
                        return null;
                    });
                case "pick":
                    return WithTarget(rest, n => n.Target is Picker || n.Target is DatePicker || (n.Target is Layout && n.Line == null) || n.Target is ContentView, (node, item) =>
                    {
                        switch (node.Target)
                        {
                            case Picker p:
                                int i = p.Items.ToList().FindIndex(s => string.Equals(s, item, StringComparison.OrdinalIgnoreCase));
                                if (i < 0) i = p.Items.ToList().FindIndex(s => s != null && s.Contains(item, StringComparison.OrdinalIgnoreCase));
                                if (i < 0) return $"\"{item}\" is not among: {string.Join(", ", p.Items)}";
                                p.SelectedIndex = i;
                                return null;
                            case DatePicker d:
                                d.Date = DateTime.Parse(item);
                                return null;
                            default:
                                var inside = new ScreenModel().Nodes.Where(n => n.Tap != null && Within(n.Target, node.Target)).ToList();
                                var hit = inside.FirstOrDefault(n => ScreenModel.Matches(n, item, true)) ?? inside.FirstOrDefault(n => ScreenModel.Matches(n, item, false));
                                if (hit == null) return $"no \"{item}\" in {rest}";
                                hit.Tap();
                                return null;
                        }
                    });
                case "toggle":
                    return XForms.Invoke(() =>
                    {
                        var node = Find(new ScreenModel(), rest, n => n.Target is Switch || n.Target is CheckBox || OnProperty(n.Target) != null);
                        if (node == null) return $"no switch \"{rest}\" on the screen";
                        if (node.Target is Switch s) s.IsToggled = !s.IsToggled;
                        else if (node.Target is CheckBox c) c.IsChecked = !c.IsChecked;
                        else { var p = OnProperty(node.Target); p.SetValue(node.Target, !(p.GetValue(node.Target) as bool? ?? false)); }
                        return null;
                    });
                case "menu":
                    string opened = XForms.Invoke(() =>
                    {
                        var page = XForms.VisiblePages.FirstOrDefault();
                        if (page is Shell shell) shell.FlyoutIsPresented = true;
                        else if (page is FlyoutPage flyout) flyout.IsPresented = true;
                        else return "the app has no menu";
                        return null;
                    });
                    if (opened != null || rest.Length == 0) return opened;
                    Settle();
                    return Do("tap", rest);
                case "back":
                    var dialog = XForms.Dialogs.LastOrDefault();
                    if (dialog != null) XForms.Invoke(() => dialog.Answer(dialog.Cancel ?? dialog.Buttons.Last()));
                    else XForms.PressBack();
                    return null;
                case "answer":
                    var open = XForms.Dialogs.LastOrDefault();
                    if (open != null) return XForms.Invoke(() => open.Answer(rest)) ? null : $"the {open.Kind} has no button \"{rest}\"";
                    if (FingerprintStandIn.Pending != null)
                        return FingerprintStandIn.Answer(new[] { "yes", "y", "ok", "true" }.Contains(rest.ToLowerInvariant())) ? null : "the fingerprint request is gone";
                    if (MediaStandIn.Pending != null)
                        return MediaStandIn.Answer(rest.Length == 0 || rest.Equals("cancel", StringComparison.OrdinalIgnoreCase) ? null : rest) ? null : "the photo picker is gone";
                    return "nothing asks for an answer";
                case "scan":
                    bool read = device == "honeywell" ? HoneywellStandIn.Read(rest) : device == "zebra" ? ZebraStandIn.Read(rest) : ZXingScannerView.Deliver(rest);
                    return read ? null : device == "camera" ? "no camera scanner is on the screen" : "the " + device + " reader is not reading";
                case "nfc":
                    ITagInfo tag = rest == "@last" ? lastTag : new TagInfo("04:A2:" + (++tags).ToString("X2"), rest.Length == 0 ? new NFCNdefRecord[0]
                        : new[] { new NFCNdefRecord { TypeFormat = NFCNdefTypeFormat.Mime, MimeType = "text/plain", Payload = Encoding.UTF8.GetBytes(rest) } });
                    if (tag == null) return "no tag came near before";
                    lastTag = tag;
                    return XForms.Invoke(() => NfcStandIn.BringTag(tag)) ? null : "the app is not waiting for a tag";
                case "sign":
                    var stroke = new[] { new Xamarin.Forms.Point(10, 40), new Xamarin.Forms.Point(40, 10), new Xamarin.Forms.Point(70, 40), new Xamarin.Forms.Point(100, 10) };
                    return XForms.Invoke(() => SignaturePadView.DrawStroke(stroke)) ? null : "no signature pad on the screen";
                case "pull":
                    return XForms.Invoke(() =>
                    {
                        var node = new ScreenModel().Nodes.Select(n => n.Target).Distinct().Select(t => Ancestor(t, "SfPullToRefresh")).FirstOrDefault(t => t != null);
                        if (node == null) return "nothing to pull on the screen";
                        node.GetType().GetMethod("Pull").Invoke(node, null);
                        return null;
                    });
                case "sleep":
                    XForms.Invoke(() => { activity.PerformPause(); activity.PerformStop(); });
                    return null;
                case "wake":
                    // Only start and resume are run here. Android runs onRestart before onStart
                    // when a stopped activity comes back to the front.
                    XForms.Invoke(() => { activity.PerformStart(); activity.PerformResume(); });
                    return null;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.TryParse(rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 1));
                    return null;
                case "quit":
                    Dispose();
                    return null;
                default:
                    return $"unknown command \"{verb}\" (help lists them)";
            }
        }

        /// <summary>Splits "&lt;name&gt; &lt;value&gt;" at the longest name that matches a node (or a quoted name) and acts on that node, on the UI thread.</summary>
        string WithTarget(string rest, Func<Node, bool> filter, Func<Node, string, string> act) => XForms.Invoke(() =>
        {
            if (XForms.Dialogs.Count > 0) return "a dialog is open: answer it";
            var model = new ScreenModel();
            var candidates = new List<(string Name, string Value)>();
            if (rest.StartsWith("\"") && rest.IndexOf('"', 1) is int q && q > 0)
                candidates.Add((rest.Substring(1, q - 1), rest.Substring(q + 1).Trim()));
            var words = rest.Split(' ');
            for (int k = words.Length; k >= 1; k--)
                candidates.Add((string.Join(" ", words.Take(k)), string.Join(" ", words.Skip(k))));
            foreach (bool exact in new[] { true, false })
                foreach (var (name, value) in candidates)
                {
                    var node = model.Nodes.FirstOrDefault(n => n.Layer == model.ActiveLayer && filter(n) && ScreenModel.Matches(n, name, exact));
                    if (node != null) return act(node, value);
                }
            return $"no field for \"{rest}\" on the screen";
        });

        static Node Find(ScreenModel model, string query, Func<Node, bool> filter)
        {
            var nodes = model.Nodes.Where(n => n.Layer == model.ActiveLayer && filter(n)).ToList();
            return nodes.FirstOrDefault(n => ScreenModel.Matches(n, query, true)) ?? nodes.FirstOrDefault(n => ScreenModel.Matches(n, query, false));
        }

        static bool Within(Element e, Element root) { for (; e != null; e = e.Parent) if (e == root) return true; return false; }
        static Element Ancestor(Element e, string typeName) { for (; e != null; e = e.Parent) if (e.GetType().Name == typeName) return e; return null; }
        static PropertyInfo OnProperty(Element e) => e == null || e is Button ? null
            : new[] { "IsOn", "IsChecked", "IsToggled" }.Select(n => e.GetType().GetProperty(n)).FirstOrDefault(p => p != null && p.CanWrite && (p.PropertyType == typeof(bool) || p.PropertyType == typeof(bool?)));

        void Mark()
        {
            mark = DateTime.UtcNow;
            uriMark = XForms.OpenedUris.Count;
            lock (Activity.StartedIntents) intentMark = Activity.StartedIntents.Count;
            lock (PackageInstaller.Requests) installMark = PackageInstaller.Requests.Count;
            lock (errors) errorMark = errors.Count;
            handlerMark = XForms.RunningHandlers;
        }

        /// <summary>
        /// Waits until the UI thread is idle and the screen has stopped changing (at most about 8 s), and for up to a second
        /// more while a handler the command started still runs (e.g. one that waits for the menu to close before opening a popup).
        /// </summary>
        public void Settle()
        {
            var clock = Stopwatch.StartNew();
            string last = null;
            while (clock.Elapsed.TotalSeconds < 8)
            {
                XForms.WaitForIdle(TimeSpan.FromSeconds(2));
                string now = Screen();
                if (now == last && (XForms.RunningHandlers <= handlerMark || clock.Elapsed.TotalSeconds >= 1)) return;
                last = now;
                Thread.Sleep(150);
            }
        }

        /// <summary>Polls the screen until it contains <paramref name="text"/>; returns the screen either way.</summary>
        public string WaitFor(string text, double seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            string screen;
            while (!(screen = Screen()).Contains(text, StringComparison.OrdinalIgnoreCase) && clock.Elapsed.TotalSeconds < seconds) Thread.Sleep(100);
            return screen;
        }

        /// <summary>The screen as text, as it is now.</summary>
        public string Screen()
        {
            var sb = new StringBuilder();
            XForms.Invoke(() =>
            {
                foreach (var n in new ScreenModel().Nodes.Where(n => n.Line != null))
                    sb.Append(new string(' ', 2 * n.Indent)).AppendLine(n.Line);
                foreach (var d in XForms.Dialogs)
                    sb.AppendLine($"-- {d.Kind}: {d.Title}{(string.IsNullOrEmpty(d.Message) ? "" : " / " + d.Message)}{(d.Kind == "prompt" ? " <" + (d.InitialValue ?? d.Placeholder) + ">" : "")} --")
                      .AppendLine("  " + string.Join(" ", d.Buttons.Select(b => "[" + b + "]")));
            });
            if (FingerprintStandIn.Pending is var f && f != null) sb.AppendLine($"-- fingerprint: {f.Title} / {f.Reason} -- (answer yes|no)");
            if (MediaStandIn.Pending != null) sb.AppendLine("-- photo picker -- (answer <path>|cancel)");
            foreach (var t in Android.Widget.Toast.Shown.Where(t => t.IsShowing || t.ShownAt >= mark)) sb.AppendLine("toast: " + t.Text);
            foreach (var u in XForms.OpenedUris.Skip(uriMark)) sb.AppendLine("opened: " + u);
            lock (Activity.StartedIntents) foreach (var i in Activity.StartedIntents.Skip(intentMark)) sb.AppendLine("started: " + i.Intent);
            lock (PackageInstaller.Requests) foreach (var r in PackageInstaller.Requests.Skip(installMark)) sb.AppendLine("install: " + r);
            lock (errors) foreach (var e in errors.Skip(errorMark)) sb.AppendLine("! app error: " + e);
            return sb.ToString().TrimEnd();
        }

        /// <summary>Closes the app as Android does when its activity finishes (pause, stop, destroy).</summary>
        public void Dispose()
        {
            if (IsOff) return;
            IsOff = true;
            XForms.Invoke(() => { if (!activity.IsFinishing) activity.Finish(); });
        }
    }
}
