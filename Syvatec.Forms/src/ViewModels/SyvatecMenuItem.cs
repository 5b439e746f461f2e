/*
 * Holds a bindable menu entry whose text colour and background follow from three flags: enabled,
 * checkable and checked. Each of those flag setters calls SetColors afterwards, which picks a
 * colour pair from the application resource dictionary and assigns it through the Color and
 * Background properties, so those properties raise their own change events. Refresh re-evaluates
 * an optional IsEnabledFunc and clears Checked when the item ends up disabled.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Syvatec.Forms.ViewModels
{
	public class SyvatecMenuItem : INotifyPropertyChanged
	{
		/// <summary>
		/// Until one of the flag setters runs, the item shows a disabled background with white text
		/// rather than a pair chosen by SetColors.
		/// </summary>
		private Color background = (Color)Syvatec.App.Resources["OnSurface_Disabled"];
		private Color color = Color.White;
		private string description;
		private string image;
		private bool isEnabled;
		private bool isCheckable;
		private bool _checked;

		public object Object { get; set; }
		public int Index { get; set; }

		public Color Background
		{
			get => background;
			set { SetProperty(ref background, value); }
		}

		public Color Color
		{
			get => color;
			set { SetProperty(ref color, value); }
		}

		public string Description
		{
			get => description;
			set { SetProperty(ref description, value); }
		}

		public string Image
		{
			get => image;
			set { SetProperty(ref image, value); }
		}

		public bool IsEnabled
		{
			get => isEnabled;

			set
			{
				// SetColors runs even when SetProperty found the value unchanged.
				SetProperty(ref isEnabled, value);
				SetColors();
			}
		}

		public bool IsCheckable
		{
			get => isCheckable;

			set
			{
				SetProperty(ref isCheckable, value);
				SetColors();
			}
		}


		public bool Checked
		{
			get => _checked;

			set
			{
				SetProperty(ref _checked, value);
				SetColors();
			}
		}

		/// <summary>
		/// The checks run in order: disabled first, then non-checkable, then checked. A disabled
		/// item is greyed whatever Checked holds, and an enabled non-checkable item uses the same
		/// primary colours as a checked one.
		/// </summary>
		void SetColors()
		{
			if (!isEnabled)
			{
				Color = (Color)Syvatec.App.Resources["OnPrimary_Disabled"];
				Background = (Color)Syvatec.App.Resources["OnSurface_Disabled"];
			}
			else if (!isCheckable)
			{
				Color = (Color)Syvatec.App.Resources["OnPrimary"];
				Background = (Color)Syvatec.App.Resources["Primary"];
			}
			else if (_checked)
			{
				Color = (Color)Syvatec.App.Resources["OnPrimary"];
				Background = (Color)Syvatec.App.Resources["Primary"];
			}
			else
			{
				Color = (Color)Syvatec.App.Resources["Surface"];
				Background = (Color)Syvatec.App.Resources["OnSurface_Inactive"];
			}
		}

		public System.Func<bool> IsEnabledFunc { get; set; }


		public void Refresh()
		{
			// Without IsEnabledFunc, Refresh changes nothing.
			if (IsEnabledFunc != null)
			{
				IsEnabled = IsEnabledFunc();
				if (!IsEnabled)
					Checked	= false;
			}
		}

		public Command<SyvatecMenuItem> MenuCommand { get; set; }

		#region INotifyPropertyChanged Implementation
		protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName]string propertyName = "", System.Action onChanged = null)
		{
			// object.Equals compares boxed structs such as Color and bool by value and treats two
			// nulls as equal, so setting the same value raises no event.
			if (object.Equals(backingStore, value))
				return false;

			backingStore = value;
			onChanged?.Invoke();
			OnPropertyChanged(propertyName);
			return true;
		}
		public event PropertyChangedEventHandler PropertyChanged;
		public void OnPropertyChanged([CallerMemberName]string propertyName = "")
		{
			var changed = PropertyChanged;
			if (changed == null)
				return;
			changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion
	}
}
