/*
 * AppKit helpers used by the windows and cells. They build NSColor values from 0 to 255 channels,
 * tint a spinner toward white and compute the inset text rectangle the vertically centered cells
 * use. Others replace a text view's contents through its editing path, resize a control to its
 * content while one horizontal anchor stays fixed, and move a RectangleF by one edge. RectangleF
 * is a struct, so the frame helpers compute new values and assign a new frame rather than changing
 * one in place.
 */
using MonoMac.AppKit;
using System;
using System.Linq;
using Common;
using System.Drawing;
using MonoMac.CoreImage;
using MonoMac.Foundation;

namespace SolraBex {
	public static class UIExtensions
	{
		/// <summary>
		/// The text height is estimated as twice the font's point size.
		/// </summary>
		private const float FONT_POINT_SIZE_MULTIPLIER = 2f;
		private const float MIN_HORIZONTAL_OFFSET_RATIO = 0.2f;

		private static Random _rand = new Random();

		// return an NSColor from Red, Green, & Blue (0 -> 255) values
		public static NSColor ColorFromHex(int r, int g, int b, int a = 255)
		{
			// Multiplying by 1.0f makes each division floating point; in integers 13 / 255 would
			// be 0. For example, (13, 115, 255) gives about (0.051, 0.451, 1.0) with alpha 1.0.
			return NSColor.FromDeviceRgba((1.0f * r) / 255, (1.0f * g) / 255, (1.0f * b) / 255, (1.0f * a) / 255);
		}

		// random NSColor
		public static NSColor RandomColor(int alpha = 255)
		{
			var r = _rand.Next(256);
			var g = _rand.Next(256);
			var b = _rand.Next(256);

			return ColorFromHex(r, g, b, alpha);
		}

		// swaps NSColor to white spinner
		public static void UseWhiteSpinner(this NSProgressIndicator spinner)
		{
			var filter = CIFilter.FromName ("CIColorControls");
			filter.SetDefaults ();
            // Raising brightness by 1 lifts the spinner's dark pixels toward white.
            filter.SetValueForKey(new NSNumber(1), new NSString("inputBrightness"));
			// Existing filters are kept and this one is appended; a null filter list counts as
			// empty.
			spinner.ContentFilters = (spinner.ContentFilters ?? new CIFilter[0]).Concat (new CIFilter[]{ filter }).ToArray ();
		}

		public static RectangleF VerticallyAlignRect(RectangleF theRect, float fontPointSize)
		{
			var frameHeight = theRect.Size.Height;
			var textHeight = fontPointSize * FONT_POINT_SIZE_MULTIPLIER;

			// Example: a frame height of 30 and a 12-point font give a text height of 24 and an
			// offsetY of floor(3) = 3. The ratio is then max(3/30, 0.2) = 0.2, so offsetX is
			// floor(30 × 0.2) = 6. The result moves right by 6 and up by 3 and loses 12 of width.
			// A font taller than the frame gives a negative offsetY.
			var offsetY = (float)Math.Floor(((frameHeight - textHeight) / 2));

			var offsetX = Math.Max((offsetY / theRect.Height), MIN_HORIZONTAL_OFFSET_RATIO);
			offsetX = (float)Math.Floor(theRect.Height * offsetX);

			// Height is unchanged; only Y shifts, and the width shrinks by the inset on both
			// sides.
			return new RectangleF(
				theRect.X,
				theRect.Y,
				theRect.Width,
				theRect.Height) {
					Y = theRect.Y + offsetY,
					X = theRect.X + offsetX,
					Width = theRect.Width - 2 * offsetX
			};
		}

		public static RectangleF VerticallyAlignRect(this NSTextFieldCell textField, RectangleF theRect)
		{
			return VerticallyAlignRect(theRect, textField.Font.PointSize);
		}

		public static void SetAttributedValue(this NSTextView textView, NSAttributedString attrStr)
		{
			// InsertText goes through the view's editing path, so the view is made editable for
			// the insert and locked again at the end. Clearing Value first makes the insert
			// replace the old text.
			textView.Editable = true;
			textView.Value = string.Empty;
			// Handlers that accept every change are set only where none exist, so handlers already
			// installed stay in place.
			if( textView.ShouldChangeTextInRanges == null ) {
				textView.ShouldChangeTextInRanges = (NSTextView tV, NSValue[] aR, string[] rS) => true;
			}
			if( textView.ShouldChangeTextInRange == null ) {
				textView.ShouldChangeTextInRange = (NSTextView tV, NSRange aR, string rS) => true;
			}
			if(attrStr.Value.Length > 0) { //Not sure this logic is requried.  If is so because there are incoming strings for empty edit items (instands whereby the logic was introduced)
				textView.InsertText(attrStr); 
			}
            textView.Editable = false;
		}

		public static void SetAttributedValue(this VerticallyCenteredTextView textView, NSMutableAttributedString attrStr)
		{
			// Stamps the view's font, text color and background color over the whole string, which
			// changes the caller's object. The cast makes the call bind to the NSTextView overload
			// instead of calling this method again.
			attrStr.AddAttributes (new NSStringAttributes ().Font (textView.Font).ForegroundColor (textView.TextColor).BackgroundColor (textView.BackgroundColor));
			((NSTextView)textView).SetAttributedValue (attrStr);
		}

		/// <summary>
		/// Keeps the original left edge, top and height, and takes only the new width from
		/// SizeToFit.
		/// </summary>
		public static void SizeToWidthLeft(this NSControl control)
		{
			var initTop = control.Frame.Top;
			var initLeft = control.Frame.Left;
			var initHeight = control.Frame.Height;

			control.SizeToFit();

			control.Frame = new RectangleF(initLeft, initTop, control.Frame.Width, initHeight);
		}

		public static void SizeToWidthLeft(this NSText text)
		{
			var initTop = text.Frame.Top;
			var initLeft = text.Frame.Left;
			var initHeight = text.Frame.Height;

			text.SizeToFit();

			text.Frame = new RectangleF(initLeft, initTop, text.Frame.Width, initHeight);
		}

		public static void SizeToWidthRight(this NSControl control)
		{
			var initTop = control.Frame.Top;
			var initRight = control.Frame.Right;
			var initHeight = control.Frame.Height;

			control.SizeToFit();

			// Pins the right edge. A frame at X 100 with width 80 ends at 180; if it fits to width
			// 50, the new X is 130.
			var x = initRight - control.Frame.Width;

			control.Frame = new RectangleF(x, initTop, control.Frame.Width, initHeight);
		}

		public static void SizeToWidthRight(this NSText text)
		{
			var initTop = text.Frame.Top;
			var initRight = text.Frame.Right;
			var initHeight = text.Frame.Height;

			text.SizeToFit();

			var x = initRight - text.Frame.Width;

			text.Frame = new RectangleF(x, initTop, text.Frame.Width, initHeight);
		}

		public static void SizeToWidthCenter(this NSControl control)
		{
			var initTop = control.Frame.Top;
			var initHeight = control.Frame.Height;
			// Right minus half the width is the horizontal center. X 100 with width 80 gives 140,
			// and a fitted width of 50 puts X at 115.
			var initCenter = control.Frame.Right - (control.Frame.Width/ 2);

			control.SizeToFit();

			var x = initCenter - (control.Frame.Width / 2);
		
			control.Frame = new RectangleF(x, initTop, control.Frame.Width, initHeight);
		}

		public static void SizeToText(this NSTextView view)
		{
			// Forces layout first so the used rectangle covers all the text. It then sets the
			// width of the view two levels up, which must exist, keeping that view's position and
			// height.
			view.LayoutManager.EnsureLayoutForTextContainer(view.TextContainer);
			var rect = view.LayoutManager.GetUsedRectForTextContainer(view.TextContainer);
			var box = view.Superview.Superview;
			box.Frame = new RectangleF(box.Frame.X, box.Frame.Y, rect.Width, box.Frame.Height);
		}

		public static void SizeToWidthCenter(this NSText text)
		{
			var initTop = text.Frame.Top;
			var initHeight = text.Frame.Height;
			var initCenter = text.Frame.Right - (text.Frame.Width/ 2);

			text.SizeToFit();

			var x = initCenter - (text.Frame.Width / 2);

			text.Frame = new RectangleF(x, initTop, text.Frame.Width, initHeight);
		}

		#region RectangleF setters
		public static RectangleF SetLeft(this RectangleF rect, float left)
		{
			return new RectangleF(left, rect.Y, rect.Width, rect.Height);
		}

		public static RectangleF SetRight(this RectangleF rect, float right)
		{
			return new RectangleF(right - rect.Width, rect.Y, rect.Width, rect.Height);
		}

		/// <summary>
		/// SetTop and SetBottom take Y as the bottom edge, as in AppKit's unflipped coordinates. A
		/// height of 20 with a top of 100 gives Y 80.
		/// </summary>
		public static RectangleF SetTop(this RectangleF rect, float top)
		{
			return new RectangleF(rect.X, top - rect.Height, rect.Width, rect.Height);
		}

		public static RectangleF SetBottom(this RectangleF rect, float bottom)
		{
			return new RectangleF(rect.X, bottom, rect.Width, rect.Height);
		}
		#endregion
	}

}
