using System.ComponentModel;
using SignaturePad.Forms;
using Xamarin.Forms;

namespace AlreRa.Forms.Helpers
{
    /// <summary>
    /// Base of the behaviours that keep a bindable value in step with the strokes of a signature
    /// pad. It attaches to a SignaturePadView or to a MaterialSignaturePad (then to its canvas),
    /// follows the binding context of the view it is attached to, pushes its own property changes
    /// into the pad (UpdateSignaturePad) and the pad's stroke changes back into itself
    /// (UpdateBehavior).
    /// </summary>
    public abstract class CaptureSignatureBehaviorBase : Behavior<View>
    {
        private View attachedTo;
        private SignaturePadView signaturePad;
        private bool updating;

        /// <summary>
        /// The property-changed callback of a derived behaviour's bindable property: once the
        /// behaviour is attached, the new value goes to the pad. A property that names itself in its
        /// own initializer is still null here, so the callback may receive a null property.
        /// </summary>
        protected static BindableProperty.BindingPropertyChangedDelegate CreatePropertyChanged(BindableProperty property)
        {
            return (bindable, oldValue, newValue) =>
            {
                var behavior = (CaptureSignatureBehaviorBase)bindable;
                if (behavior.signaturePad != null && !behavior.updating)
                {
                    behavior.updating = true;
                    try
                    {
                        behavior.UpdateSignaturePad(behavior.signaturePad, property, oldValue, newValue);
                    }
                    finally
                    {
                        behavior.updating = false;
                    }
                }
            };
        }

        protected abstract void UpdateSignaturePad(SignaturePadView bindable, BindableProperty property, object oldValue, object newValue);

        protected abstract void UpdateBehavior(SignaturePadView signaturePad);

        protected override void OnAttachedTo(View bindable)
        {
            base.OnAttachedTo(bindable);
            attachedTo = bindable;
            signaturePad = bindable as SignaturePadView ?? (bindable as MaterialSignaturePad)?.SignaturePadCanvas;
            if (signaturePad != null)
                signaturePad.PropertyChanged += SignaturePad_PropertyChanged;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += Bindable_BindingContextChanged;
        }

        protected override void OnDetachingFrom(View bindable)
        {
            bindable.BindingContextChanged -= Bindable_BindingContextChanged;
            if (signaturePad != null)
                signaturePad.PropertyChanged -= SignaturePad_PropertyChanged;
            signaturePad = null;
            attachedTo = null;
            base.OnDetachingFrom(bindable);
        }

        private void Bindable_BindingContextChanged(object sender, System.EventArgs e)
        {
            BindingContext = attachedTo?.BindingContext;
        }

        private void SignaturePad_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SignaturePadView.Points) || updating)
                return;
            updating = true;
            try
            {
                UpdateBehavior(signaturePad);
            }
            finally
            {
                updating = false;
            }
        }
    }
}
