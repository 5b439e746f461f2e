/*
 * Holds the current signature points as a bindable value, with change notification. It also keeps
 * the delegate that renders a signature image stream, which only the constructor assigns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SignaturePad.Forms;
using Xamarin.Forms;

namespace AlreRa.Forms.Helpers
{
    public class SignatureObject: BindableObject
    {
        IEnumerable<Point> currentSignature;

        public SignatureObject(Func<SignatureImageFormat, ImageConstructionSettings, Task<Stream>> getImageDelegate)
        {
            GetImageStreamAsync = getImageDelegate;
        }

        public IEnumerable<Point> CurrentSignature
        {
            get => currentSignature;
            set
            {
                currentSignature = value;
                // Raised on every assignment, even when the new value equals the old one.
                OnPropertyChanged(nameof(CurrentSignature));
            }
        }

        Func<SignatureImageFormat, ImageConstructionSettings, Task<Stream>> GetImageStreamAsync { get; }
    }
}
