using System;
using System.Drawing;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace SolraBex
{
	/// <summary>
	/// Text view that draws its text block in the middle of its height rather than at the top.
	/// </summary>
	[Register("VerticallyCenteredTextView")]
	public class VerticallyCenteredTextView : NSTextView
	{
		public VerticallyCenteredTextView ()
		{
		}

		public VerticallyCenteredTextView (IntPtr handle) : base(handle)
		{
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public VerticallyCenteredTextView (NSCoder coder) : base(coder)
		{
		}

		/// <summary>
		/// Half the height the text leaves free goes above it; text taller than the view starts at
		/// the top.
		/// </summary>
		public override void DrawRect (RectangleF dirtyRect)
		{
			LayoutManager.EnsureLayoutForTextContainer (TextContainer);
			var used = LayoutManager.GetUsedRectForTextContainer (TextContainer);
			TextContainerInset = new SizeF (0, Math.Max (0, (Frame.Height - used.Height) / 2));
			base.DrawRect (dirtyRect);
		}
	}
}
