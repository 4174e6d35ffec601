// Stand-in for Cocoa/AppKit drawing and text attributes (colors, fonts, cursors, images, paths): values only, nothing is drawn.
using System;
using System.Drawing;
using MonoMac.CoreGraphics;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
    public class NSColor : NSObject
    {
        readonly float _r, _g, _b, _a;
        CGColor _cgColor;

        NSColor(float r, float g, float b, float a) { _r = r; _g = g; _b = b; _a = a; }

        public static NSColor FromDeviceRgba(float red, float green, float blue, float alpha) => new NSColor(red, green, blue, alpha);

        public static NSColor White { get; } = new NSColor(1, 1, 1, 1);
        public static NSColor Black { get; } = new NSColor(0, 0, 0, 1);
        public static NSColor Clear { get; } = new NSColor(0, 0, 0, 0);
        public static NSColor DarkGray { get; } = new NSColor(1 / 3f, 1 / 3f, 1 / 3f, 1);

        public NSColor ColorWithAlphaComponent(float alpha) => new NSColor(_r, _g, _b, alpha);

        public CGColor CGColor => _cgColor ?? (_cgColor = new CGColor(_r, _g, _b, _a));

        /// <summary>
        /// Both are empty here, while in AppKit they set the current graphics context's stroke and
        /// fill color.
        /// </summary>
        public void SetStroke() { }
        public void SetFill() { }
    }

    public class NSFont : NSObject
    {
        NSFont(string name, float size) { PointSize = size; }

        public static NSFont SystemFontOfSize(float fontSize) => new NSFont("System", fontSize);
        public static NSFont BoldSystemFontOfSize(float fontSize) => new NSFont("System-Bold", fontSize);
        /// <summary>
        /// The name is dropped and any name gives a font, unlike AppKit's fontWithName:size:, which
        /// gives null for a font it cannot find.
        /// </summary>
        public static NSFont FromFontName(string fontName, float fontSize) => new NSFont(fontName, fontSize);

        public float PointSize { get; private set; }
    }

    public class NSCursor : NSObject
    {
        public static NSCursor ArrowCursor { get; } = new NSCursor();
        public static NSCursor PointingHandCursor { get; } = new NSCursor();
    }

    public enum NSImageName
    {
        Caution,
        Info,
        MenuMixedStateTemplate,
    }

    // Blank.
    public class NSImage : NSObject
    {
        public NSImage() { }
        /// <summary>
        /// The file is not read, so Size stays empty, unlike AppKit, which loads the image from the
        /// file.
        /// </summary>
        public NSImage(string fileName) { }

        public static NSImage ImageNamed(NSImageName name) => new NSImage();

        public SizeF Size { get; set; }
    }

    public class NSBezierPath : NSObject
    {
        public static NSBezierPath FromRect(RectangleF rect) => new NSBezierPath();
        public static NSBezierPath FromRoundedRect(RectangleF rect, float xRadius, float yRadius) => new NSBezierPath();

        public float LineWidth { get; set; }
        public void SetLineDash(float[] pattern, float phase) { }
        /// <summary>
        /// Stroke and Fill draw nothing and the path holds no shape, whereas AppKit draws the path
        /// into the current context.
        /// </summary>
        public void Stroke() { }
        public void Fill() { }
    }

    public enum NSTextAlignment
    {
        Left,
        Center,
    }

    public enum NSUnderlineStyle
    {
        None = 0,
        Single = 1,
    }

    public class NSParagraphStyle : NSObject
    {
        public NSTextAlignment Alignment { get; set; }
        public float LineSpacing { get; set; }
    }

    public class NSMutableParagraphStyle : NSParagraphStyle
    {
    }

    public class NSStringAttributes : NSObject
    {
        readonly NSDictionary _dictionary = new NSDictionary();

        T Get<T>(NSString key) where T : NSObject => _dictionary[key] as T;
        void Set(NSString key, NSObject value)
        {
            if (value == null)
                _dictionary.Pairs.RemoveAll(p => p.Key.Equals(key));
            else
                _dictionary.Set(key, value);
        }

        public NSColor ForegroundColor { get => Get<NSColor>(NSAttributedString.ForegroundColorAttributeName); set => Set(NSAttributedString.ForegroundColorAttributeName, value); }
        public NSColor BackgroundColor { get => Get<NSColor>(NSAttributedString.BackgroundColorAttributeName); set => Set(NSAttributedString.BackgroundColorAttributeName, value); }
        public NSFont Font { get => Get<NSFont>(NSAttributedString.FontAttributeName); set => Set(NSAttributedString.FontAttributeName, value); }
        public NSParagraphStyle ParagraphStyle { get => Get<NSParagraphStyle>(NSAttributedString.ParagraphStyleAttributeName); set => Set(NSAttributedString.ParagraphStyleAttributeName, value); }
        public NSUrl LinkUrl { get => Get<NSUrl>(NSAttributedString.LinkAttributeName); set => Set(NSAttributedString.LinkAttributeName, value); }
        public NSCursor Cursor { get => Get<NSCursor>(NSAttributedString.CursorAttributeName); set => Set(NSAttributedString.CursorAttributeName, value); }

        public int UnderlineStyle
        {
            get => Get<NSNumber>(NSAttributedString.UnderlineStyleAttributeName)?.Int32Value ?? 0;
            set => Set(NSAttributedString.UnderlineStyleAttributeName, new NSNumber(value));
        }

        public NSDictionary Dictionary => NSDictionary.FromObjectsAndKeys(_dictionary.Values, _dictionary.Keys);
    }
}
