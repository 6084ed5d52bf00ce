// Stand-in for WPF's PresentationCore (not on this machine): the image types that Revit's ribbon
// takes, decoded with System.Drawing so the Revit stand-in can draw them.
using System;
using System.Drawing;
using System.IO;

namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
        /// <summary>The decoded image, for the host window.</summary>
        public Bitmap Bitmap { get; protected set; }
    }

    public sealed class BitmapFrame : BitmapSource
    {
        public static BitmapFrame Create(Stream bitmapStream)
        {
            if (bitmapStream == null)
                throw new ArgumentNullException(nameof(bitmapStream));
            using (var image = Image.FromStream(bitmapStream))
                return new BitmapFrame { Bitmap = new Bitmap(image) };
        }
    }
}
