/*
 * A nib-backed window class, registered under the name "LoginWindow", whose only behaviour is to
 * paint its background white once the nib has loaded. LoginWindowController casts its window to
 * this type.
 */
using System;

using MonoMac.Foundation;
using MonoMac.AppKit;
using MonoMac.ObjCRuntime;
using SolraBex.ViewModels;

namespace SolraBex
{
    [Register("LoginWindow")]
    public class LoginWindow : NSWindow
    {
        #region Constructors

        // Called when created from unmanaged code
        public LoginWindow(IntPtr handle):base(handle)
		{
			Initialize();
		}
		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public LoginWindow(NSCoder coder):base(coder)
		{
			Initialize();
		}

		void Initialize ()
		{
		}
        #endregion
        public override void AwakeFromNib()
        {
            // The base call runs first, so the background colour is applied after the nib has set
            // up the window.
            base.AwakeFromNib();
            this.BackgroundColor = NSColor.White;
        }

        void ReleaseDesignerOutlets()
        {
        }
	}
}
