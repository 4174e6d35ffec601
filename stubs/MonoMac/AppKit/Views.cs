// Stand-in for Cocoa/AppKit views and controls: view trees, frames and values are kept; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using MonoMac.CoreAnimation;
using MonoMac.CoreImage;
using MonoMac.Foundation;
using MonoMac.ObjCRuntime;

namespace MonoMac.AppKit
{
    public enum NSWindowOrderingMode { Below = -1, Above = 1 }

    [Flags]
    public enum NSDragOperation { None = 0, Copy = 1 }

    [Flags]
    public enum NSTrackingAreaOptions { MouseEnteredAndExited = 1, ActiveAlways = 0x80 }

    public class NSEvent : NSObject
    {
    }

    public class NSTrackingArea : NSObject
    {
        public NSTrackingArea(RectangleF rect, NSTrackingAreaOptions options, NSObject owner, NSDictionary userInfo)
        {
        }
    }

    public class NSPasteboard : NSObject
    {
        public static readonly string NSFilenamesType = "NSFilenamesPboardType";
        public string[] Types { get; set; } = new string[0];
        public NSPasteboardItem[] PasteboardItems { get; set; } = new NSPasteboardItem[0];
    }

    public class NSPasteboardItem : NSObject
    {
        readonly Dictionary<string, string> _strings = new Dictionary<string, string>();
        public bool SetStringForType(string str, string type) { _strings[type] = str; return true; }
        public string GetStringForType(string type) => _strings.TryGetValue(type, out var str) ? str : null;
    }

    public class NSDraggingInfo : NSObject
    {
        public NSPasteboard DraggingPasteboard { get; set; }
    }

    public class NSView : NSObject
    {
        readonly List<NSView> _subviews = new List<NSView>();
        CALayer _layer;

        public NSView() { }
        public NSView(IntPtr handle) : base(handle) { }
        public NSView(NSCoder coder) : base(coder) { }
        public NSView(RectangleF frameRect) { Frame = frameRect; }

        public virtual RectangleF Frame { get; set; }
        /// <summary>
        /// Bounds always has a zero origin and the frame's size here, because there is no way to
        /// set it, unlike AppKit, where bounds can be set apart from the frame.
        /// </summary>
        public RectangleF Bounds => new RectangleF(PointF.Empty, Frame.Size);
        public bool Hidden { get; set; }
        public float AlphaValue { get; set; } = 1;
        public bool WantsLayer { get; set; }
        /// <summary>
        /// The getter makes a layer on first use even when WantsLayer is false, unlike AppKit,
        /// where a view has no layer until it is made layer-backed.
        /// </summary>
        public CALayer Layer { get => _layer ?? (_layer = new CALayer()); set => _layer = value; }
        public CIFilter[] ContentFilters { get; set; }

        public NSView Superview { get; private set; }

        public void SetFrameSize(SizeF newSize) { Frame = new RectangleF(Frame.Location, newSize); }
        public void SetFrameOrigin(PointF newOrigin) { Frame = new RectangleF(newOrigin, Frame.Size); }

        public void AddSubview(NSView aView) { AddSubview(aView, NSWindowOrderingMode.Above, null); }

        public void AddSubview(NSView aView, NSWindowOrderingMode place, NSView otherView)
        {
            aView.RemoveFromSuperview();
            int at = otherView != null && _subviews.Contains(otherView) ? _subviews.IndexOf(otherView) : place == NSWindowOrderingMode.Below ? 0 : _subviews.Count;
            if (otherView != null && place == NSWindowOrderingMode.Above && at < _subviews.Count)
                at++;
            _subviews.Insert(at, aView);
            aView.Superview = this;
        }

        public void RemoveFromSuperview()
        {
            if (Superview == null)
                return;
            Superview._subviews.Remove(this);
            Superview = null;
        }

        public virtual void DrawRect(RectangleF dirtyRect) { }
        public virtual void ResetCursorRects() { }
        public void DiscardCursorRects() { }
        /// <summary>
        /// Cursor rects and tracking areas are dropped here, so nothing in this stub calls
        /// MouseEntered or MouseExited; in AppKit a tracking area with MouseEnteredAndExited makes
        /// the window send those calls.
        /// </summary>
        public void AddCursorRect(RectangleF aRect, NSCursor cursor) { }
        public void AddTrackingArea(NSTrackingArea trackingArea) { }
        public virtual void MouseEntered(NSEvent theEvent) { }
        public virtual void MouseExited(NSEvent theEvent) { }

        /// <summary>
        /// Registering does nothing here, and nothing in the stub calls DraggingEntered,
        /// PerformDragOperation or the other dragging methods; in AppKit a registered view gets
        /// them when a drag of those types passes over it.
        /// </summary>
        public void RegisterForDraggedTypes(string[] newTypes) { }
        public void UnregisterDraggedTypes() { }
        public virtual NSDragOperation DraggingEntered(NSDraggingInfo sender) => NSDragOperation.None;
        public virtual bool PerformDragOperation(NSDraggingInfo sender) => false;
        public virtual void DraggingExited(NSDraggingInfo sender) { }
        public virtual void DraggingEnded(NSDraggingInfo sender) { }
    }

    public enum NSBackgroundStyle { }
    public enum NSTextFieldBezelStyle { }
    public enum NSCellType { }
    public enum NSControlSize { }
    public enum NSControlTint { }
    public enum NSUserInterfaceLayoutDirection { }

    public class NSCell : NSObject
    {
        public NSCell() { }
        public NSCell(IntPtr handle) : base(handle) { }
        public NSCell(NSCoder coder) : base(coder) { }
        public NSCell(string aString) { StringValue = aString; }

        public NSAttributedString AttributedStringValue { get; set; } = new NSAttributedString(string.Empty);
        public string StringValue { get => AttributedStringValue.Value; set => AttributedStringValue = new NSAttributedString(value); }
        public NSFont Font { get; set; } = NSFont.SystemFontOfSize(13);
        public NSTextAlignment Alignment { get; set; }
        public bool Editable { get; set; }
        public bool Selectable { get; set; }
        public bool Wraps { get; set; }
        public bool AllowsUndo { get; set; }
        public bool Bezeled { get; set; }
        public NSBackgroundStyle BackgroundStyle { get; set; }
        public NSCellType CellType { get; set; }
        public NSControlSize ControlSize { get; set; }
        public NSControlTint ControlTint { get; set; }
        public NSView ControlView { get; set; }
        public bool ImportsGraphics { get; set; }
        public bool TruncatesLastVisibleLine { get; set; }
        public NSUserInterfaceLayoutDirection UserInterfaceLayoutDirection { get; set; }
        public bool UsesSingleLineMode { get; set; }

        public virtual RectangleF TitleRectForBounds(RectangleF theRect) => theRect;
        public virtual void EditWithFrame(RectangleF aRect, NSView inView, NSText editor, NSObject delegateObject, NSEvent theEvent) { }
        public virtual void SelectWithFrame(RectangleF aRect, NSView inView, NSText editor, NSObject delegateObject, int selStart, int selLength) { }
        public virtual void DrawWithFrame(RectangleF cellFrame, NSView inView) { }
        public virtual void DrawInteriorWithFrame(RectangleF cellFrame, NSView inView) { }
    }

    public class NSTextFieldCell : NSCell
    {
        public NSTextFieldCell() { }
        public NSTextFieldCell(IntPtr handle) : base(handle) { }
        public NSTextFieldCell(NSCoder coder) : base(coder) { }
        public NSTextFieldCell(string aString) : base(aString) { }

        public string PlaceholderString { get; set; }
        public NSColor BackgroundColor { get; set; }
        public NSColor TextColor { get; set; }
        public bool DrawsBackground { get; set; }
        public NSTextFieldBezelStyle BezelStyle { get; set; }
    }

    public class NSSecureTextFieldCell : NSTextFieldCell
    {
        public NSSecureTextFieldCell() { }
        public NSSecureTextFieldCell(IntPtr handle) : base(handle) { }
        public NSSecureTextFieldCell(NSCoder coder) : base(coder) { }
    }

    public class NSButtonCell : NSCell
    {
        public NSAttributedString AttributedTitle { get; set; } = new NSAttributedString(string.Empty);
        public string Title { get => AttributedTitle.Value; set => AttributedTitle = new NSAttributedString(value); }
    }

    public class NSControl : NSView
    {
        NSCell _cell;

        public NSControl() { }
        public NSControl(IntPtr handle) : base(handle) { }
        public NSControl(NSCoder coder) : base(coder) { }

        internal virtual NSCell MakeCell() => new NSCell();

        public NSCell Cell { get => _cell ?? (_cell = MakeCell()); set => _cell = value; }
        public virtual bool Enabled { get; set; } = true;
        public string StringValue { get => Cell.StringValue; set => Cell.StringValue = value; }
        public NSAttributedString AttributedStringValue { get => Cell.AttributedStringValue; set => Cell.AttributedStringValue = value; }
        public Selector Action { get; set; }
        public NSObject Target { get; set; }

        public event EventHandler Activated;

        // What a click does: the Activated handlers, then the target/action pair.
        internal void Activate()
        {
            Activated?.Invoke(this, EventArgs.Empty);
            if (Action != null)
                NSApplication.SharedApplication.SendAction(Action, Target, this);
        }

        /// <summary>
        /// Does nothing here, where AppKit resizes the control to fit its cell's content.
        /// </summary>
        public void SizeToFit() { }
    }

    public enum NSBezelStyle { ShadowlessSquare = 6 }

    public class NSButton : NSControl
    {
        public NSButton() { }
        public NSButton(IntPtr handle) : base(handle) { }
        public NSButton(NSCoder coder) : base(coder) { }

        internal override NSCell MakeCell() => new NSButtonCell();

        public new NSButtonCell Cell { get => (NSButtonCell)base.Cell; set => base.Cell = value; }
        public string Title { get => Cell.Title; set => Cell.Title = value; }
        public NSAttributedString AttributedTitle { get => Cell.AttributedTitle; set => Cell.AttributedTitle = value; }
        public NSBezelStyle BezelStyle { get; set; }
        public string KeyEquivalent { get; set; }

        public void PerformClick(NSObject sender)
        {
            if (Enabled)
                MainLoop.Invoke(Activate);
        }
    }

    public class NSTextField : NSControl
    {
        internal override NSCell MakeCell() => new NSTextFieldCell();

        public new NSTextFieldCell Cell { get => (NSTextFieldCell)base.Cell; set => base.Cell = value; }
        /// <summary>
        /// Kept apart from Cell.Editable, whose default is false, whereas in AppKit a text field's
        /// editable setting is the one its cell holds.
        /// </summary>
        public bool Editable { get; set; } = true;
        public NSColor TextColor { get => Cell.TextColor; set => Cell.TextColor = value; }

        /// <summary>
        /// Nothing in this stub raises Changed; in MonoMac it fires as the field's text is edited.
        /// </summary>
        public event EventHandler Changed;

        public void SelectText(NSObject sender) { }
    }

    public enum NSImageAlignment { Top, Left }

    public class NSImageView : NSControl
    {
        public NSImageView() { }

        public NSImage Image { get; set; }
        public NSImageAlignment ImageAlignment { get; set; }
    }

    public enum NSBoxType { NSBoxCustom }

    public class NSBox : NSView
    {
        NSView _contentView;

        public NSBox(IntPtr handle) : base(handle) { }
        public NSBox(NSCoder coder) : base(coder) { }

        public NSBoxType BoxType { get; set; }
        public NSColor BorderColor { get; set; }
        public NSColor FillColor { get; set; }
        public SizeF ContentViewMargins { get; set; }

        public NSView ContentView
        {
            get => _contentView;
            set
            {
                _contentView?.RemoveFromSuperview();
                _contentView = value;
                if (value != null)
                    AddSubview(value);
            }
        }

        public void SizeToFit() { }
    }

    public enum NSProgressIndicatorStyle { Spinning }

    public class NSProgressIndicator : NSView
    {
        public NSProgressIndicator() { }

        public double MinValue { get; set; }
        public double MaxValue { get; set; } = 100;
        public double DoubleValue { get; set; }
        public bool Indeterminate { get; set; }
        public NSProgressIndicatorStyle Style { get; set; }
        public bool IsDisplayedWhenStopped { get; set; }
        public bool UsesThreadedAnimation { get; set; }

        public void StartAnimation(NSObject sender) { }
        public void StopAnimation(NSObject sender) { }
        public void SizeToFit() { }
    }

    public class NSText : NSView
    {
        internal readonly NSTextStorage _storage = new NSTextStorage();

        public NSText() { }
        public NSText(IntPtr handle) : base(handle) { }
        public NSText(NSCoder coder) : base(coder) { }

        public string Value { get => _storage.Value; set => _storage.SetString(new NSAttributedString(value)); }
        public bool Editable { get; set; } = true;
        public bool Selectable { get; set; } = true;
        public NSTextAlignment Alignment { get; set; }
        public NSColor TextColor { get; set; }
        public NSColor BackgroundColor { get; set; }
        public bool DrawsBackground { get; set; } = true;
        public NSFont Font { get; set; }

        public void SizeToFit() { }
    }

    public delegate bool NSTextViewLink(NSTextView textView, NSObject link, uint charIndex);
    public delegate bool NSTextViewChangeTextRanges(NSTextView textView, NSValue[] affectedRanges, string[] replacementStrings);
    public delegate bool NSTextViewChangeTextRange(NSTextView textView, NSRange affectedCharRange, string replacementString);

    public class NSTextView : NSText
    {
        NSLayoutManager _layoutManager;
        NSTextContainer _textContainer;

        public NSTextView() { }
        public NSTextView(IntPtr handle) : base(handle) { }
        public NSTextView(NSCoder coder) : base(coder) { }

        public NSTextStorage TextStorage => _storage;
        public NSDictionary LinkTextAttributes { get; set; }
        public NSTextViewLink LinkClicked { get; set; }
        public NSTextViewChangeTextRanges ShouldChangeTextInRanges { get; set; }
        public NSTextViewChangeTextRange ShouldChangeTextInRange { get; set; }
        public NSLayoutManager LayoutManager => _layoutManager ?? (_layoutManager = new NSLayoutManager(_storage));
        public NSTextContainer TextContainer => _textContainer ?? (_textContainer = new NSTextContainer());
        public SizeF TextContainerInset { get; set; }

        // Typed-in text: only into an editable view, and only when the change is allowed.
        public void InsertText(NSObject insertString)
        {
            var text = insertString as NSAttributedString ?? new NSAttributedString(insertString?.ToString());
            if (!Editable || (ShouldChangeTextInRange != null && !ShouldChangeTextInRange(this, new NSRange(_storage.Length, 0), text.Value)))
                return;
            _storage.Append(text);
        }
    }

    public class NSTextStorage : NSMutableAttributedString
    {
        public NSTextStorage() : base(string.Empty) { }
    }

    public class NSTextContainer : NSObject
    {
    }

    public class NSLayoutManager : NSObject
    {
        readonly NSTextStorage _storage;
        internal NSLayoutManager(NSTextStorage storage) { _storage = storage; }

        public void EnsureLayoutForTextContainer(NSTextContainer container) { }
        /// <summary>
        /// The used rect is the estimated Size of the whole storage, with no regard to the
        /// container's width, and EnsureLayoutForTextContainer lays out nothing; AppKit measures
        /// real glyph layout within the container.
        /// </summary>
        public RectangleF GetUsedRectForTextContainer(NSTextContainer container) => new RectangleF(PointF.Empty, _storage.Size);
    }
}
