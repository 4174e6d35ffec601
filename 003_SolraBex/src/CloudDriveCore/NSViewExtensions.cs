/*
 * Gives any NSView a solid background color by turning on layer backing and coloring its layer.
 */
using MonoMac.Foundation;
using MonoMac.AppKit;
using MonoMac.CoreGraphics;
using MonoMac.CoreImage;
using MonoMac.CoreAnimation;
using MonoMac.ImageIO;

namespace CloudDriveCore
{
    public static class NSViewExtensions
    {
        public static void SetBackgroundColor(this NSView view, CGColor backgroundColor)
        {
            // Layer backing comes first so Layer exists, both for the next line and for callers
            // that use view.Layer afterwards.
            view.WantsLayer = true;
            view.Layer.BackgroundColor = backgroundColor;
        }
    }

}
