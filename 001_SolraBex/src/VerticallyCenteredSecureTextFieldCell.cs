/*
 * A secure text field cell that draws and edits its text in a vertically centered, horizontally
 * inset area. TitleRectForBounds gets that area from UIExtensions.VerticallyAlignRect using the
 * cell's font size. Editing, selection and interior drawing each pass through it, so the field
 * editor lines up with the drawn text. The handle and nib constructors clear the background; the
 * parameterless one skips Initialize.
 */
using System;
using System.Linq;
using MonoMac.AppKit;
using System.Drawing;
using MonoMac.Foundation;

namespace SolraBex
{
	[Register("VerticallyCenteredSecureTextFieldCell")]
	public class VerticallyCenteredSecureTextFieldCell : NSSecureTextFieldCell
	{

		#region Constructors

		public VerticallyCenteredSecureTextFieldCell (IntPtr handle) : base(handle)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public VerticallyCenteredSecureTextFieldCell (NSCoder coder) : base(coder)
		{
			Initialize ();
		}

		public VerticallyCenteredSecureTextFieldCell ()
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
			// Editing uses the same inset as drawing, so the text does not jump when the field
			// editor opens.
			aRect = this.TitleRectForBounds (aRect);
			base.EditWithFrame (aRect, inView, editor, delegateObject, theEvent);
		}

		public override void SelectWithFrame (RectangleF aRect, NSView inView, NSText editor, NSObject delegateObject, int selStart, int selLength)
		{
			aRect = this.TitleRectForBounds (aRect);
			base.SelectWithFrame (aRect, inView, editor, delegateObject, selStart, selLength);
		}

		public override void DrawWithFrame (RectangleF cellFrame, NSView inView)
		{
			// The full frame goes to the base so the bezel covers the whole cell; the inset
			// applies only in DrawInteriorWithFrame.
			base.DrawWithFrame (cellFrame, inView);
		}

		public override void DrawInteriorWithFrame (RectangleF cellFrame, NSView inView)
		{
			cellFrame = this.TitleRectForBounds (cellFrame);
			base.DrawInteriorWithFrame (cellFrame, inView);
		}
	}
}
