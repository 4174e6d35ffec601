/*
 * Window class registered as MainWindow. Both constructors, from a native handle or decoded from a
 * nib, run the empty Initialize hook.
 */
using System;
using MonoMac.AppKit;
using MonoMac.Foundation;
using ReactiveUI;

namespace SolraBex
{
	[Register ("MainWindow")]
	public class MainWindow : NSWindow
	{
		public MainWindow (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public MainWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}

		private void ReleaseDesignerOutlets ()
		{
		}
	}
}
