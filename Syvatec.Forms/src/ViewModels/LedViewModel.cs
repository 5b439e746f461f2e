/*
 * View models for small status indicators: a LED of a given type with an icon, spacing and status
 * colour, plus two plain key holders. The LED starts grey and visible, and callers change its
 * colour through Refresh.
 */
using System;
using Syvatec.Forms.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Syvatec.Forms.ViewModels
{
    /// <summary>
    /// Pairs a key with a status colour.
    /// </summary>
    public class CustomLedData
    {
        public string Key { set; get;}
        public Color Status { set; get; }
    }

    /// <summary>
    /// Pairs a key with an enabled flag, both set by the constructor.
    /// </summary>
    public class EnableItemsExt
    {
        public string Key { set; get; }
        public bool IsEnabled { set; get; }

        public EnableItemsExt(string key, bool is_enabled)
        {
            Key = key;
            IsEnabled = is_enabled;
        }
    }

    public class LedViewModel : BaseViewModel
    {
        public LedTypeEnum LedType { get; private set; }

        private double spacing;
        public double Spacing
        {
            get { return spacing; }
            set { SetProperty(ref spacing, value); }
        }

        private string icon;
        public string Icon
        {
            get { return icon; }
            set { SetProperty(ref icon, value); }
        }

        private Color status;
        public Color Status
        {
            get { return status; }
            set { SetProperty(ref status, value); }
        }

        /// <summary>
        /// Spacing and icon depend on the type; a type not listed keeps spacing 0 and a null icon.
        /// </summary>
        public LedViewModel(LedTypeEnum type)
        {
            LedType = type;

            switch (LedType)
            {
                case LedTypeEnum.Battery:
                    Spacing = 8;
                    Icon = global::Syvatec.Forms.Resources.Alias.battery_std;
                    break;

                case LedTypeEnum.Memory:
                    Spacing = 12;
                    Icon = global::Syvatec.Forms.Resources.Alias.memory;
                    break;

                case LedTypeEnum.Storage:
                    Spacing = 14;
                    Icon = global::Syvatec.Forms.Resources.Alias.cloud;
                    break;

                case LedTypeEnum.WebSocket:
                    Spacing = 10;
                    Icon = global::Syvatec.Forms.Resources.Alias.rss_feed;
                    break;
            }

            Status = Color.Gray;

            IsVisible = true;
        }

        /// <summary>
        /// Only the colour changes; type, icon and spacing stay as the constructor set them.
        /// </summary>
        public void Refresh(Color color)
        {
            Status = color;
        }
    }
}
