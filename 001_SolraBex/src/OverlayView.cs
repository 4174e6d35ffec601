/*
 * A view that fills its dirty rectangle with Color on every redraw; while Color is null it leaves
 * that area undrawn.
 */
using System;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace SolraBex
{
	[Register ("OverlayView")]
	public class OverlayView :NSView
	{
		public OverlayView (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public OverlayView (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
        
		void Initialize ()
		{
		}

		/// <summary>
		/// Setting this does not by itself trigger a redraw.
		/// </summary>
		public NSColor Color { get; set; }

		public override void AwakeFromNib ()
		{
		}

		public override void DrawRect (System.Drawing.RectangleF dirtyRect)
		{
			var path = NSBezierPath.FromRect (dirtyRect);
			if (Color != null) {
				Color.SetFill ();
				path.Fill ();
			}
		}


	}
}
