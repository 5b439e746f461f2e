// Stands in for the page side of the Xamarin.Forms Android platform (Platform, the page renderers' Appearing and
// Disappearing, the back button, and the alert / action sheet / prompt dialogs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;
using AppCompat = Xamarin.Forms.PlatformConfiguration.AndroidSpecific.AppCompat.Application;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>An open dialog: an alert, an action sheet or a prompt, answered with one of its buttons (or a value).</summary>
    public sealed class PlatformDialog
    {
        readonly Action<string> answer;
        PlatformDialog(string kind, string title, string message, IEnumerable<string> buttons, string cancel, Action<string> answer)
        {
            Kind = kind; Title = title; Message = message; Cancel = cancel; this.answer = answer;
            Buttons = buttons.Where(b => !string.IsNullOrEmpty(b)).ToList();
        }

        /// <summary>"alert", "actionsheet" or "prompt".</summary>
        public string Kind { get; }
        public string Title { get; }
        public string Message { get; }
        public IReadOnlyList<string> Buttons { get; }
        public string Cancel { get; }
        /// <summary>For a prompt: its placeholder and initial value.</summary>
        public string Placeholder { get; private set; }
        public string InitialValue { get; private set; }

        /// <summary>Taps a button (matched ignoring case), or for a prompt types a value and accepts it. Call it on the UI thread.</summary>
        public bool Answer(string buttonOrValue)
        {
            string button = Buttons.FirstOrDefault(b => string.Equals(b, buttonOrValue?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (button == null && Kind != "prompt") return false;
            lock (PageHost.Dialogs) PageHost.Dialogs.Remove(this);
            answer(button ?? buttonOrValue);
            return true;
        }

        internal void Dismiss() { lock (PageHost.Dialogs) PageHost.Dialogs.Remove(this); answer(null); }

        internal static PlatformDialog Alert(AlertArguments a) => new PlatformDialog("alert", a.Title, a.Message, new[] { a.Accept, a.Cancel }, a.Cancel,
            b => a.SetResult(b != null && b == a.Accept));

        internal static PlatformDialog Sheet(ActionSheetArguments a) => new PlatformDialog("actionsheet", a.Title, null,
            new[] { a.Destruction }.Concat(a.Buttons ?? Enumerable.Empty<string>()).Append(a.Cancel), a.Cancel, b => a.SetResult(b ?? a.Cancel));

        internal static PlatformDialog Prompt(PromptArguments a) => new PlatformDialog("prompt", a.Title, a.Message, new[] { a.Accept, a.Cancel }, a.Cancel,
            b => a.SetResult(b == null || b == a.Cancel ? null : b == a.Accept ? a.InitialValue ?? "" : b)) { Placeholder = a.Placeholder, InitialValue = a.InitialValue };

        public override string ToString() => $"[{Kind}] {Title} {Message} [{string.Join("] [", Buttons)}]".Replace("  ", " ");
    }

    /// <summary>Shows the application's pages as a phone does: the visible pages get Appearing, the hidden ones Disappearing.</summary>
    internal static class PageHost
    {
        internal static readonly List<PlatformDialog> Dialogs = new List<PlatformDialog>();
        static List<Page> shown = new List<Page>();
        static Application app;
        static bool hidden;

        internal static void Attach(Application application)
        {
            if (app == application) return;
            if (app != null) { app.ModalPushed -= OnModal; app.ModalPopped -= OnModal; }
            app = application;
            app.ModalPushed += OnModal;
            app.ModalPopped += OnModal;
            hidden = false;
            Sync();
        }

        static void OnModal(object sender, EventArgs e) => Sync();

        internal static void SubscribeDialogs()
        {
            var signals = typeof(Page);
            string Signal(string name) => (string)signals.GetField(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).GetValue(null);
            void Open(PlatformDialog d) { lock (Dialogs) Dialogs.Add(d); }
            MessagingCenter.Subscribe<Page, AlertArguments>(Dialogs, Signal("AlertSignalName"), (p, a) => Open(PlatformDialog.Alert(a)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(Dialogs, Signal("ActionSheetSignalName"), (p, a) => Open(PlatformDialog.Sheet(a)));
            MessagingCenter.Subscribe<Page, PromptArguments>(Dialogs, Signal("PromptSignalName"), (p, a) => Open(PlatformDialog.Prompt(a)));
        }

        internal static IReadOnlyList<Page> ModalStack
        {
            get
            {
                if (app?.MainPage == null) return Array.Empty<Page>();
                var own = app.NavigationProxy.ModalStack;
                return own.Count > 0 ? own : app.MainPage.Navigation.ModalStack;
            }
        }

        /// <summary>The visible pages, outermost first: the top modal page (or the main page) and the current page of each container in it.</summary>
        internal static List<Page> VisibleChain()
        {
            var chain = new List<Page>();
            if (app?.MainPage == null) return chain;
            var modals = ModalStack;
            for (Page p = modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage; p != null && !chain.Contains(p);)
            {
                chain.Add(p);
                p = p switch
                {
                    FlyoutPage f => f.Detail,
                    NavigationPage n => n.CurrentPage,
                    Shell s => s.CurrentPage,
                    MultiPage<Page> m => m.CurrentPage,
                    _ => null
                };
            }
            return chain;
        }

        /// <summary>Sends Disappearing to the pages no longer visible and Appearing to the newly visible ones.</summary>
        internal static void Sync()
        {
            if (app == null || hidden) return;
            var now = VisibleChain();
            var gone = shown.Where(p => !now.Contains(p)).Reverse().ToList();
            var come = now.Where(p => !shown.Contains(p)).ToList();
            shown = now;
            // A container whose current page is still visible (a Shell under its own modal page) would pass Disappearing on to it.
            foreach (var p in gone.Where(p => !(p is IPageContainer<Page> c && now.Contains(c.CurrentPage)))) p.SendDisappearing();
            foreach (var p in come) { p.IsPlatformEnabled = true; p.SendAppearing(); }
        }

        internal static void Pause()
        {
            if (app == null) return;
            if (AppCompat.GetSendDisappearingEventOnPause(app.On<PlatformConfiguration.Android>()))
            {
                foreach (var p in Enumerable.Reverse(shown)) p.SendDisappearing();
                shown = new List<Page>();
                hidden = true;
            }
            app.SendSleep();
        }

        internal static void Resume()
        {
            if (app == null) return;
            app.SendResume();
            if (!hidden) return;
            hidden = false;
            if (AppCompat.GetSendAppearingEventOnResume(app.On<PlatformConfiguration.Android>())) Sync();
            else shown = VisibleChain();
        }

        /// <summary>The back button: closes a dialog or an open flyout, lets the top page handle it, else pops the top modal page.</summary>
        internal static bool BackPressed()
        {
            PlatformDialog dialog;
            lock (Dialogs) dialog = Dialogs.LastOrDefault();
            if (dialog != null) { dialog.Dismiss(); return true; }
            if (app?.MainPage == null) return false;
            if (app.MainPage is Shell shell && shell.FlyoutIsPresented) { shell.FlyoutIsPresented = false; return true; }
            if (app.MainPage is FlyoutPage flyout && flyout.IsPresented) { flyout.IsPresented = false; return true; }
            var modals = ModalStack;
            if (modals.Count > 0)
            {
                var top = modals[modals.Count - 1];
                if (!top.SendBackButtonPressed())
                    _ = top.Navigation.PopModalAsync();
                return true;
            }
            return app.MainPage.SendBackButtonPressed();
        }
    }
}
