// Stands in for Forms9Patch.PopupBase and Forms9Patch.BubblePopup: popups shown by setting IsVisible,
// placed on the Rg.Plugins.Popup stack above the current page.
using System;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Forms9Patch
{
    public class PopupBase : PopupPage
    {
        public static readonly BindableProperty OutlineColorProperty =
            BindableProperty.Create(nameof(OutlineColor), typeof(Color), typeof(PopupBase), Color.Default);
        public static readonly BindableProperty OutlineWidthProperty =
            BindableProperty.Create(nameof(OutlineWidth), typeof(float), typeof(PopupBase), 1f);
        public static readonly BindableProperty OutlineRadiusProperty =
            BindableProperty.Create(nameof(OutlineRadius), typeof(float), typeof(PopupBase), 0f);
        public static readonly BindableProperty HasShadowProperty =
            BindableProperty.Create(nameof(HasShadow), typeof(bool), typeof(PopupBase), false);

        bool closing;

        public PopupBase(VisualElement target = null, TimeSpan popAfter = default)
        {
            Target = target;
            PopAfter = popAfter;
            IsVisible = false; // shown only when IsVisible is set
            Closed += (s, e) =>
            {
                closing = true;
                IsVisible = false;
                closing = false;
            };
        }

        /// <summary>The element the popup points at.</summary>
        public VisualElement Target { get; }

        /// <summary>After this time the popup hides itself; zero keeps it until it is hidden.</summary>
        public TimeSpan PopAfter { get; set; }

        /// <summary>
        /// The outline and shadow values are only stored here; this stub draws no outline or
        /// shadow, while Forms9Patch renders them around the popup.
        /// </summary>
        public Color OutlineColor
        {
            get => (Color)GetValue(OutlineColorProperty);
            set => SetValue(OutlineColorProperty, value);
        }

        public float OutlineWidth
        {
            get => (float)GetValue(OutlineWidthProperty);
            set => SetValue(OutlineWidthProperty, value);
        }

        public float OutlineRadius
        {
            get => (float)GetValue(OutlineRadiusProperty);
            set => SetValue(OutlineRadiusProperty, value);
        }

        public bool HasShadow
        {
            get => (bool)GetValue(HasShadowProperty);
            set => SetValue(HasShadowProperty, value);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == IsVisibleProperty.PropertyName && !closing)
                ShowOrHide(IsVisible);
        }

        async void ShowOrHide(bool visible)
        {
            try
            {
                bool shown = PopupNavigation.Instance.PopupStack.Contains(this);
                if (visible && !shown)
                {
                    await PopupNavigation.Instance.PushAsync(this);
                    if (PopAfter > TimeSpan.Zero)
                    {
                        await Task.Delay(PopAfter);
                        Device.BeginInvokeOnMainThread(() => IsVisible = false);
                    }
                }
                else if (!visible && shown)
                    await PopupNavigation.Instance.RemovePageAsync(this);
            }
            catch (Exception ex)
            {
                Console.WriteLine("PopupBase.ShowOrHide: " + ex.Message);
            }
        }
    }

    public class BubblePopup : PopupBase
    {
        public static readonly BindableProperty PointerLengthProperty =
            BindableProperty.Create(nameof(PointerLength), typeof(float), typeof(BubblePopup), 10f);

        public BubblePopup(VisualElement target, TimeSpan popAfter = default) : base(target, popAfter)
        {
        }

        /// <summary>
        /// Target and PointerLength are only kept here; this stub draws no bubble pointer, while
        /// Forms9Patch's BubblePopup points one at its target.
        /// </summary>
        public float PointerLength
        {
            get => (float)GetValue(PointerLengthProperty);
            set => SetValue(PointerLengthProperty, value);
        }
    }
}
