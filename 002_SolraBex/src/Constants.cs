/*
 * Holds shared static values for the updater UI: progress-bar bounds, font sizes, colors, status
 * icon filenames and a list of well-known folder paths. All of them are mutable statics except the
 * two icon filenames, which are readonly.
 */
using System;
using MonoMac.AppKit;
using Path = System.IO.Path;

namespace SolraBex
{
	public static class Constants
	{
		public static int ElevatedPermissionsAvailable = 0;
		/// <summary>
		/// MainWindowController uses Min and Max as the progress bar's range. Max is also the
		/// divisor that turns a percentage into a fraction, so 50 becomes 0.5 and is shown as 50 %.
		/// </summary>
		public static byte ProgressMaxPercentage = 100;
		public static byte ProgressMinPercentage = 0;
		public static byte ProgressStartPercentage = 1;

		public static float DragFilesAndFolderFontTxtSize = 18;
		public static float StandardTxtSizeMainWindow = 12;
		public static float StandardTxtSizeAboutWindow = 13;
		public static float StandardTxtSizeMainWindowDownloading = 13;
		public static float StandardTxtSizeMainWindowUploading = 13;

		public static NSColor PrimaryButtonFontColor = NSColor.White;
		public static NSColor LoginWindowBackgroundColor = NSColor.White;
		/// <summary>
		/// Black with its alpha set to 0.7, so 70 % opaque.
		/// </summary>
		public static NSColor LoadingOverlayColor = NSColor.Black.ColorWithAlphaComponent (0.7f);

		public static readonly String UploadDownloadSuccessIconFilename = "icon-checkMark.png";
		public static readonly String UploadDownloadErrorIconFilename = "icon-alert.png";

		/// <summary>
		/// Resolved once, when the class is first used. The Documents entry is Personal combined
		/// with "Documents", and Personal also appears on its own further down.
		/// </summary>
		public static String[] ProtectedDirectories = new String[] { Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData),
			Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData),
			Environment.GetFolderPath (Environment.SpecialFolder.CommonTemplates),
			Environment.GetFolderPath (Environment.SpecialFolder.Desktop),
			Environment.GetFolderPath (Environment.SpecialFolder.DesktopDirectory),
			Environment.GetFolderPath (Environment.SpecialFolder.Favorites),
			Environment.GetFolderPath (Environment.SpecialFolder.Fonts),
			Environment.GetFolderPath (Environment.SpecialFolder.InternetCache),
			Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData),
			Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), "Documents"),
			Environment.GetFolderPath (Environment.SpecialFolder.MyMusic),
			Environment.GetFolderPath (Environment.SpecialFolder.MyPictures),
			Environment.GetFolderPath (Environment.SpecialFolder.MyVideos),
			Environment.GetFolderPath (Environment.SpecialFolder.Personal),
			Environment.GetFolderPath (Environment.SpecialFolder.ProgramFiles),
			Environment.GetFolderPath (Environment.SpecialFolder.Templates),
			Environment.GetFolderPath (Environment.SpecialFolder.UserProfile),
		};
	}
}
