/*
 * Grid-based overlay, laid out by its compiled XAML, that exposes a bindable EnableReading flag
 * which defaults to false.
 */
using ZXing;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{

	[XamlCompilation( XamlCompilationOptions.Compile )]
	public partial class ZXingOverlay : Grid
	{
		#region EnableReading BindableProperty

		public static readonly BindableProperty EnableReadingProperty = BindableProperty.Create(
			propertyName: "EnableReading",
			returnType: typeof(bool),
			declaringType: typeof(ZXingOverlay),
			defaultValue: default(bool),
			propertyChanged: OnEnableReadingChanged);

		public bool EnableReading
		{
			get { return (bool)GetValue(EnableReadingProperty); }
			set { SetValue(EnableReadingProperty, value); }
		}

		private static void OnEnableReadingChanged(BindableObject bindable, object oldValue, object newValue )
		{
			// The cast yields null for any other bindable type, and the guard then skips it.
			var me = bindable as ZXingOverlay;
			if (me != null)
				me.EnableReading = (bool)newValue;
		}

		#endregion

		public ZXingOverlay()
		{
			// Builds the layout declared in the XAML.
			InitializeComponent();
		}
	}
}
