/*
 * An NSWindow subclass registered for the nib under the name MainWindow. Apart from the nib
 * constructors, it only holds settable references to its MainWindowController and
 * MainWindowViewModel, which it never reads itself.
 */
using System;

using MonoMac.Foundation;
using MonoMac.AppKit;
using SolraBex.UXModels.Main;
using Amazon.Auth.Map.Services;
using SolraBex.Services;
using SolraBex.Services.Storage;
using Amazon.Auth.Map;
using SolraBex.Services.Authentication.Panda;
using SolraBex.Services.Backoff;
using SolraBex.Services.Authentication;
using SolraBex.Services.Storage.CDS;
using SolraBex.ViewModels.Transfer;
using System.Reactive;
using CloudDriveCore;

namespace SolraBex
{
	
	[Register ("MainWindow")]
	public class MainWindow : NSWindow
	{
		private MainWindowController _myMainWindowController;

		public MainWindow (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public MainWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		/// <summary>
		/// A plain pass-through to the backing field, with no side effects on set.
		/// </summary>
		public MainWindowController MyMainWindowController { 
			get { 
				return _myMainWindowController; 
			}
			set { 
				_myMainWindowController = value; 
			}
		}

		/// <summary>
		/// A plain auto-property that nothing in this class assigns.
		/// </summary>
		public MainWindowViewModel MyMainWindowModel { get; set; }

		void Initialize ()
		{

		}

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
