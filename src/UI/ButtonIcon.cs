/*
 * Loads images embedded in the executing assembly as WPF bitmaps and applies one bitmap to both
 * the small and large image of a Revit ribbon button.
 */
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace TorveNor.UI
{
    using Autodesk.Revit.UI;

    internal class ButtonIcon
    {
        public static BitmapSource GetEmbeddedBitmapSource(string pathIcon)
        {
            return BitmapFrame.Create(Assembly.GetExecutingAssembly().GetManifestResourceStream(pathIcon));
        }

        public static void Set(RibbonButton button, BitmapSource bitmap)
        {
            button.Image = bitmap;
            button.LargeImage = bitmap;
        }
    }
}
