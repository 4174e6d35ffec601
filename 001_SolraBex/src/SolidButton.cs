using System;
using System.Drawing;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace SolraBex
{
	/// <summary>
	/// A button filled with its state colour (normal, hover, click, disabled); the title takes
	/// FontColor, or DisabledFontColor while the button is disabled.
	/// </summary>
	[Register("SolidButton")]
	public class SolidButton : CustomCursorButton
	{
		public SolidButton (IntPtr handle) : base(handle)
		{
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public SolidButton (NSCoder coder) : base(coder)
		{
		}

		/// <summary>
		/// The base picks the state colour and gives it to the title; here it fills the button
		/// instead, and the title gets the font colour.
		/// </summary>
		protected override void updateButtonState ()
		{
			base.updateButtonState ();
			setForegroundColor (Enabled ? FontColor : DisabledFontColor);
		}

		public override void DrawRect (RectangleF dirtyRect)
		{
			if (_currentColor != null) {
				_currentColor.SetFill ();
				NSBezierPath.FromRoundedRect (Bounds, 4, 4).Fill ();
			}
			base.DrawRect (dirtyRect);
		}
	}
}
