using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SollaTia.Extensions
{
    /// <summary>
    /// Mirrors the images of a page or window for right-to-left cultures; each call toggles the
    /// mirroring, so calling twice restores it.
    /// </summary>
    public static class WindowExtensions
    {
        public static void FlipPageImages(this Page page) => FlipImages(page);

        public static void FlipWindowImages(this Window window) => FlipImages(window);

        /// <summary>
        /// Same walk as FlipWindowImages: every Image in the window is flipped.
        /// </summary>
        public static void FlipWindowIcons(this Window window) => FlipImages(window);

        public static void FlipWindowTitleIcon(this Window window)
        {
            if (window.Icon is BitmapSource icon)
            {
                // The icon is replaced by a mirrored copy, so a second call mirrors it back.
                window.Icon = new TransformedBitmap(icon, new ScaleTransform(-1, 1));
            }
        }

        private static void FlipImages(DependencyObject parent)
        {
            // Only the logical tree is walked, so images created by templates are not reached.
            foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            {
                if (child is Image image)
                {
                    // A centred origin mirrors the image in place instead of onto its left.
                    image.RenderTransformOrigin = new Point(0.5, 0.5);
                    // Any other RenderTransform already on the image is replaced, not combined.
                    image.RenderTransform = new ScaleTransform(image.RenderTransform is ScaleTransform { ScaleX: < 0 } ? 1 : -1, 1);
                }
                FlipImages(child);
            }
        }
    }
}
