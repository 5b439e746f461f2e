// Stands in for Rg.Plugins.Popup's popup navigation (IPopupNavigation in Rg.Plugins.Popup.Contracts,
// PopupNavigation in Rg.Plugins.Popup.Services): the stack of popups shown above the current page.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Contracts
{
    public interface IPopupNavigation
    {
        /// <summary>The popups shown, bottom first; the last one is on top.</summary>
        IReadOnlyList<PopupPage> PopupStack { get; }
        Task PushAsync(PopupPage page, bool animate = true);
        Task PopAsync(bool animate = true);
        Task PopAllAsync(bool animate = true);
        Task RemovePageAsync(PopupPage page, bool animate = true);
    }
}

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new PopupNavigationImpl();
    }

    internal class PopupNavigationImpl : IPopupNavigation
    {
        readonly List<PopupPage> stack = new List<PopupPage>();

        public IReadOnlyList<PopupPage> PopupStack
        {
            get { lock (stack) return stack.ToArray(); }
        }

        public Task PushAsync(PopupPage page, bool animate = true) => OnMainThread(() =>
        {
            if (page == null)
                throw new ArgumentNullException(nameof(page));
            lock (stack)
            {
                if (stack.Contains(page))
                    throw new InvalidOperationException("The page has already been pushed onto the popup stack.");
                stack.Add(page);
            }
            // Parented to the application, so DynamicResource and Application lookups resolve.
            page.Parent = Application.Current;
            page.SendAppearing();
        });

        public Task PopAsync(bool animate = true) => OnMainThread(() =>
        {
            PopupPage page;
            lock (stack)
            {
                if (stack.Count == 0)
                    throw new InvalidOperationException("No page in the popup stack.");
                page = stack[stack.Count - 1];
            }
            Close(page);
        });

        public Task PopAllAsync(bool animate = true) => OnMainThread(() =>
        {
            PopupPage[] pages;
            lock (stack) pages = stack.ToArray();
            for (int i = pages.Length - 1; i >= 0; i--)
                Close(pages[i]);
        });

        public Task RemovePageAsync(PopupPage page, bool animate = true) => OnMainThread(() =>
        {
            lock (stack)
            {
                if (!stack.Contains(page))
                    throw new InvalidOperationException("The page is not in the popup stack.");
            }
            Close(page);
        });

        void Close(PopupPage page)
        {
            lock (stack)
            {
                if (!stack.Remove(page))
                    return;
            }
            page.SendDisappearing();
            page.RaiseClosed();
            page.Parent = null;
        }

        /// <summary>Popups are shown and hidden on the UI thread, whichever thread asks.</summary>
        static Task OnMainThread(Action action)
        {
            bool invoke;
            try { invoke = Device.IsInvokeRequired; }
            catch (InvalidOperationException) { invoke = false; } // Forms not initialised: no UI thread yet
            if (invoke)
                return Device.InvokeOnMainThreadAsync(action);
            try
            {
                action();
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }
    }
}

namespace Rg.Plugins.Popup.Events
{
    // Placeholder: the namespace is imported by the app, nothing in it is used.
    internal static class NamespacePlaceholder { }
}

namespace Rg.Plugins.Popup.Infrastructure
{
    // Placeholder: the namespace is imported by the app, nothing in it is used.
    internal static class NamespacePlaceholder { }
}
