// Stand-in for Cocoa/Foundation's attributed strings: text plus attribute runs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MonoMac.AppKit;

namespace MonoMac.Foundation
{
    public class NSAttributedString : NSObject
    {
        internal class Run
        {
            public int Start, End;
            public NSString Key;
            public NSObject Value;
        }

        internal string _text;
        internal List<Run> _runs = new List<Run>();

        public static readonly NSString ForegroundColorAttributeName = new NSString("NSColor");
        public static readonly NSString LinkAttributeName = new NSString("NSLink");
        internal static readonly NSString BackgroundColorAttributeName = new NSString("NSBackgroundColor");
        internal static readonly NSString FontAttributeName = new NSString("NSFont");
        internal static readonly NSString UnderlineStyleAttributeName = new NSString("NSUnderline");
        internal static readonly NSString ParagraphStyleAttributeName = new NSString("NSParagraphStyle");
        internal static readonly NSString CursorAttributeName = new NSString("NSCursor");

        public NSAttributedString(string str) { _text = str ?? string.Empty; }

        public NSAttributedString(string str, NSStringAttributes attributes) : this(str)
        {
            if (attributes != null)
                Add(attributes.Dictionary, new NSRange(0, Length));
        }

        public NSAttributedString(NSAttributedString other)
        {
            _text = other._text;
            _runs = other._runs.Select(r => new Run { Start = r.Start, End = r.End, Key = r.Key, Value = r.Value }).ToList();
        }

        public string Value => _text;
        public int Length => _text.Length;

        // An estimate from the font's point size: there is no text layout here.
        public SizeF Size
        {
            get
            {
                var font = _runs.Where(r => r.Key.Equals(FontAttributeName)).Select(r => r.Value).OfType<NSFont>().FirstOrDefault();
                float points = font != null ? font.PointSize : 12f;
                return new SizeF(Length * points * 0.5f, points * 1.2f);
            }
        }

        public NSObject GetAttribute(NSString attribute, int location, out NSRange effectiveRange)
        {
            for (int i = _runs.Count - 1; i >= 0; i--)
            {
                var run = _runs[i];
                if (run.Key.Equals(attribute) && run.Start <= location && location < run.End)
                {
                    effectiveRange = new NSRange(run.Start, run.End - run.Start);
                    return run.Value;
                }
            }
            // Where the attribute is absent this gives a zero-length range at location, unlike
            // Foundation, which reports the whole range over which the attribute is absent.
            effectiveRange = new NSRange(location, 0);
            return null;
        }

        internal void Add(NSString name, NSObject value, NSRange range)
        {
            if (range.Location < 0 || range.Length < 0 || range.Location + range.Length > Length)
                throw new ArgumentOutOfRangeException(nameof(range), "Range " + range + " is out of bounds of a string of length " + Length + ".");
            _runs.Add(new Run { Start = range.Location, End = range.Location + range.Length, Key = name, Value = value });
        }

        internal void Add(NSDictionary attributes, NSRange range)
        {
            foreach (var pair in attributes.Pairs)
                Add((NSString)pair.Key, pair.Value, range);
        }
    }

    public class NSMutableAttributedString : NSAttributedString
    {
        public NSMutableAttributedString(string str) : base(str) { }
        public NSMutableAttributedString(NSAttributedString other) : base(other) { }

        public void BeginEditing() { }
        public void EndEditing() { }

        public void AddAttribute(NSString attributeName, NSObject value, NSRange range) { Add(attributeName, value, range); }
        public void AddAttributes(NSDictionary attributes, NSRange range) { Add(attributes, range); }
        public void AddAttributes(NSStringAttributes attributes, NSRange range) { Add(attributes.Dictionary, range); }

        // The replacement takes the attributes of the first character it replaces.
        public void Replace(NSRange range, string newValue)
        {
            newValue = newValue ?? string.Empty;
            int start = range.Location, end = range.Location + range.Length, delta = newValue.Length - range.Length;
            _text = _text.Remove(start, range.Length).Insert(start, newValue);
            Func<int, int> move = p => p <= start ? p : p >= end ? p + delta : start + newValue.Length;
            foreach (var run in _runs)
            {
                run.Start = move(run.Start);
                run.End = move(run.End);
            }
            _runs.RemoveAll(r => r.End <= r.Start);
        }

        public void Append(NSAttributedString attrString)
        {
            int offset = Length;
            _text += attrString._text;
            _runs.AddRange(attrString._runs.Select(r => new Run { Start = r.Start + offset, End = r.End + offset, Key = r.Key, Value = r.Value }));
        }

        public void SetString(NSAttributedString attrString)
        {
            _text = attrString._text;
            _runs = new NSAttributedString(attrString)._runs;
        }
    }
}
