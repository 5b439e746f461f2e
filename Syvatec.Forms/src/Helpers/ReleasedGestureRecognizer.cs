using System.Windows.Input;
using Xamarin.Forms;

namespace Syvatec.Forms.Helpers
{
    /// <summary>
    /// Released gesture recognizer.
    /// </summary>
    public class ReleasedGestureRecognizer : Element, IGestureRecognizer
    {
        /// <summary>
        /// The command property.
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(ReleasedGestureRecognizer), null, BindingMode.OneWay);

        /// <summary>
        /// The command parameter property.
        /// </summary>
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(ReleasedGestureRecognizer), null, BindingMode.TwoWay);

        /// <summary>
        /// Gets or sets the command.
        /// </summary>
        /// <value>The command.</value>
        public ICommand Command
        {
            // Command binds one way, from the binding source to the recognizer. As an Element
            // implementing IGestureRecognizer, this can be added to a view's GestureRecognizers
            // list.
            get
            {
                return (ICommand)GetValue(CommandProperty);
            }
            set
            {
                SetValue(CommandProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the command parameter.
        /// </summary>
        /// <value>The command parameter.</value>
        public object CommandParameter
        {
            // CommandParameter binds two way, so a value set on the recognizer is written back to
            // its bound source as well as read from it.
            get
            {
                return GetValue(CommandParameterProperty);
            }
            set
            {
                SetValue(CommandParameterProperty, value);
            }
        }
    }
}
