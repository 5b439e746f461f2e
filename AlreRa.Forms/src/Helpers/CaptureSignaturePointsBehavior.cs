/*
 * Keeps a SignaturePadView's stroke points in step with a two-way bindable Points property.
 * UpdateSignaturePad writes a newly bound value onto the pad, and UpdateBehavior copies the pad's
 * current points back into Points. Because of the TwoWay default, those copied points flow on to
 * the bound source.
 */
using System.Collections.Generic;
using SignaturePad.Forms;
using Xamarin.Forms;

namespace AlreRa.Forms.Helpers
{
    public class CaptureSignaturePointsBehavior : CaptureSignatureBehaviorBase
    {
        public static readonly BindableProperty PointsProperty =
            BindableProperty.Create(nameof(Points), typeof(IEnumerable<Point>), typeof(CaptureSignaturePointsBehavior),
                defaultBindingMode: BindingMode.TwoWay,
                propertyChanged: CreatePropertyChanged(PointsProperty));

        public IEnumerable<Point> Points
        {
            get => (IEnumerable<Point>)GetValue(PointsProperty);
            set => SetValue(PointsProperty, value);
        }
        
        protected override void UpdateSignaturePad(SignaturePadView bindable, BindableProperty property, object oldValue, object newValue)
        {
            // A value that is not an IEnumerable<Point> reaches the pad as null.
            bindable.Points = newValue as IEnumerable<Point>;
        }

        protected override void UpdateBehavior(SignaturePadView signaturePad)
        {
            // Goes through SetValue, so the change is raised on PointsProperty like any other
            // assignment.
            Points = signaturePad.Points;
        }
    }
}
