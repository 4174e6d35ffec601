/*
 * Vertically centers a plain text field cell's text in a horizontally inset area.
 * TitleRectForBounds computes that area from the font size through
 * UIExtensions.VerticallyAlignRect. Editing, selection and interior drawing all use it, so typed
 * and drawn text sit in the same place. The handle, string and nib constructors clear the
 * background; the parameterless one skips Initialize.
 */
using System;
using System.Linq;
using MonoMac.AppKit;
using System.Drawing;
using MonoMac.Foundation;

namespace SolraBex
{
	[Register("VerticallyCenteredTextFieldCell")]
	public class VerticallyCenteredTextFieldCell : NSTextFieldCell
	{

		#region Constructors

		public VerticallyCenteredTextFieldCell (IntPtr handle) : base(handle)
		{
			Initialize ();
		}

		public VerticallyCenteredTextFieldCell (string aString)
			:
			base(aString)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public VerticallyCenteredTextFieldCell (NSCoder coder) : base(coder)
		{
			Initialize ();
		}

		public VerticallyCenteredTextFieldCell ()
		{
		}

		void Initialize()
		{
			this.BackgroundColor = NSColor.Clear;
		}

		#endregion

		public override RectangleF TitleRectForBounds (RectangleF theRect)
		{
			return UIExtensions.VerticallyAlignRect (this, theRect);
		}

		public override void EditWithFrame (RectangleF aRect, NSView inView, NSText editor, NSObject delegateObject, NSEvent theEvent)
		{
			aRect = this.TitleRectForBounds (aRect);
			base.EditWithFrame (aRect, inView, editor, delegateObject, theEvent);
		}

		public override void SelectWithFrame (RectangleF aRect, NSView inView, NSText editor, NSObject delegateObject, int selStart, int selLength)
		{
			// Selection uses the inset rect too, so a selected range is highlighted where the text
			// is drawn.
			aRect = this.TitleRectForBounds (aRect);
			base.SelectWithFrame (aRect, inView, editor, delegateObject, selStart, selLength);
		}

		public override void DrawInteriorWithFrame (RectangleF cellFrame, NSView inView)
		{
			// Only the interior is inset, so the cell's border and bezel still span the full
			// frame.
			cellFrame = this.TitleRectForBounds (cellFrame);
			base.DrawInteriorWithFrame (cellFrame, inView);
		}
	}
}
