/*
 * Fluent setters for NSStringAttributes. Each one sets a single property on the instance it
 * receives and returns that same instance, so calls can be chained, as in
 * attrs.Font(f).ForegroundColor(c).Underline(). The byte overloads convert 0–255 channels into the
 * 0–1 floats that NSColor.FromDeviceRgba expects.
 */
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
    public static class NSStringAttributesExtensions
    {
        public static NSStringAttributes Underline(this NSStringAttributes strAttrs, NSUnderlineStyle underlineStyle = NSUnderlineStyle.Single)
        {
            // UnderlineStyle is an int property, so the enum is cast. With no argument, a single
            // underline is used.
            strAttrs.UnderlineStyle = (int) underlineStyle;
            return strAttrs;
        }

        public static NSStringAttributes ForegroundColor(this NSStringAttributes strAttrs, NSColor color)
        {
            strAttrs.ForegroundColor = color;
            return strAttrs;
        }

        public static NSStringAttributes ForegroundColor(this NSStringAttributes strAttrs, byte r, byte g, byte b, byte a = 255)
        {
            // Each channel is divided by 255f. For example, r=255 gives 1.0 and r=128 gives about
            // 0.502. Alpha defaults to 255, which is fully opaque.
            strAttrs.ForegroundColor = NSColor.FromDeviceRgba(r/255f, g/255f, b/255f, a/255f);
            return strAttrs;
        }

        public static NSStringAttributes BackgroundColor(this NSStringAttributes strAttrs, NSColor color)
        {
            strAttrs.BackgroundColor = color;
            return strAttrs;
        }

        public static NSStringAttributes BackgroundColor(this NSStringAttributes strAttrs, byte r, byte g, byte b, byte a = 255)
        {
            // This uses the same 0–255 to 0–1 scaling as ForegroundColor.
            strAttrs.BackgroundColor = NSColor.FromDeviceRgba(r / 255f, g / 255f, b / 255f, a / 255f);
            return strAttrs;
        }

        public static NSStringAttributes Link(this NSStringAttributes strAttrs, string path)
        {
            // The path string is wrapped in an NSUrl and stored as the link target.
            strAttrs.LinkUrl = new NSUrl(path);
            return strAttrs;
        }

        public static NSStringAttributes Font(this NSStringAttributes strAttrs, NSFont font)
        {
            strAttrs.Font = font;
            return strAttrs;
        }

        public static NSStringAttributes ParagraphStyle(this NSStringAttributes strAttrs, NSMutableParagraphStyle paragraphStyle)
        {
            strAttrs.ParagraphStyle = paragraphStyle;
            return strAttrs;
        }

        public static NSStringAttributes Cursor(this NSStringAttributes strAttrs, NSCursor cursor)
        {
            strAttrs.Cursor = cursor;
            return strAttrs;
        }
    }
}
