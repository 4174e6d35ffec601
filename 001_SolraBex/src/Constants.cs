/*
 * App-wide values shared by the windows: control sizes, point sizes, colors, attribute sets for
 * login window text, image file names and a list of directory paths. Colors are built from 0 to
 * 255 channel values through UIExtensions.ColorFromHex. Apart from the const and readonly members
 * these are public writable static fields, so an assignment anywhere changes the value for every
 * later reader. The static initializer sets them once, on the first use of Constants.
 */
using System;
using System.IO;
using System.Linq;
using MonoMac.AppKit;

namespace SolraBex
{
	public static class Constants
	{
		public const int ElevatedPermissionsAvailable = 0;

		#region Style

		public const int UploadProgressIndicatorWidth = 526;
		public const int DownloadProgressIndicatorWidth = 615;
		public const int UploadDownloadProgressIndicatorHeight = 20;

		/// <summary>
		/// ColorFromHex takes decimal channels, not hex. Alpha is left at its default of 255, which
		/// is fully opaque.
		/// </summary>
		public static NSColor ValidationErrorRed = UIExtensions.ColorFromHex(231, 28, 28);

		/// <summary>
		/// Each read builds a fresh attribute set, so a caller can change the result without
		/// affecting other callers. The style is light gray 11-point system text on the login
		/// background, singly underlined and centered, with a pointing-hand cursor.
		/// </summary>
		public static NSStringAttributes LoginWindowLinkStyle {
			get { 
				var attrs = new NSStringAttributes(); 
				attrs.BackgroundColor = LoginWindowBackgroundColor;
				attrs.ForegroundColor = LightGrayFontColor;
				attrs.Font = NSFont.SystemFontOfSize(11);
				attrs.UnderlineStyle = (int)NSUnderlineStyle.Single;
				attrs.Cursor = NSCursor.PointingHandCursor;
                var paragraphStyle = new NSMutableParagraphStyle();
                paragraphStyle.Alignment = NSTextAlignment.Center;
                attrs.ParagraphStyle = paragraphStyle;
				return attrs;
			}
		}

		/// <summary>
		/// Same look as LoginWindowLinkStyle without the underline and cursor, and also freshly
		/// built on each read.
		/// </summary>
		public static NSStringAttributes TermsOfUseStatementStyle {
			get {
				var attrs = new NSStringAttributes(); 
				attrs.BackgroundColor = LoginWindowBackgroundColor;
				attrs.ForegroundColor =  LightGrayFontColor;
				attrs.Font = NSFont.SystemFontOfSize(11);
                var paragraphStyle = new NSMutableParagraphStyle();
                paragraphStyle.Alignment = NSTextAlignment.Center;
                attrs.ParagraphStyle = paragraphStyle;
				return attrs;
			}
		}

		// progress indicators always range from 0% -> 100%
		public static byte ProgressMaxPercentage = 100;
		/// <summary>
		/// 00 is plain decimal zero, since C# has no octal literals.
		/// </summary>
		public static byte ProgressMinPercentage = 00;
		public static byte ProgressStartPercentage = 1;

        /// <summary>
        /// Sizes are in points; StandardTxtSizeAboutWindow sets the font of the About window's
        /// links.
        /// </summary>
        public static float DragFilesAndFolderFontTxtSize = 18f;
        public static float DropFilesAndFolderFontTxtSize = 18f;
        public static float StandardTxtSizeMainWindow = 12f;
        public static float StandardTxtSizeAboutWindow = 13f;
        public static float StandardTxtSizeMainWindowDownloading = 13f;
        public static float StandardTxtSizeMainWindowUploading = 13f;

        public static NSColor StandardTxtColorMainWindow = UIExtensions.ColorFromHex(69, 69, 69);
        public static NSColor StandardTxtHoverColorMainWindow = UIExtensions.ColorFromHex(88, 88, 88);

        public static NSColor DarkGrayFontColor = UIExtensions.ColorFromHex(136, 136, 136);
		public static NSColor LightGrayFontColor = UIExtensions.ColorFromHex(153, 153, 153);
		public static NSColor LightGrayFontHoverColor = UIExtensions.ColorFromHex(104,104,104);
		/// <summary>
		/// Alpha 76 of 255 gives about 0.30 opacity, so this gray draws mostly transparent.
		/// </summary>
		public static NSColor LightGrayFontDisabledColor = UIExtensions.ColorFromHex(104,104,104, 76);
		public static NSColor PrimaryFontColor = UIExtensions.ColorFromHex(27, 33, 35);
		public static NSColor AlertFontColor = UIExtensions.ColorFromHex(28, 33, 36);

		public static NSColor LoginButtonFontColor = NSColor.White;
		public static NSColor LoginButtonDisabledFontColor = UIExtensions.ColorFromHex(204, 204, 204);

		public static NSColor LoginButtonNormal = UIExtensions.ColorFromHex(13, 115, 255);
		public static NSColor LoginButtonHover = UIExtensions.ColorFromHex(39, 130, 255);
		public static NSColor LoginButtonClick = UIExtensions.ColorFromHex(0, 102, 243);
		public static NSColor LoginButtonDisabled = UIExtensions.ColorFromHex( 136, 136, 136);

		public static NSColor SecondaryButtonNormal = UIExtensions.ColorFromHex( 226, 226, 226);
		public static NSColor SecondaryButtonHover = UIExtensions.ColorFromHex( 233, 233, 233);
		public static NSColor SecondaryButtonClick = UIExtensions.ColorFromHex( 217, 217, 217);
		/// <summary>
		/// Alpha 85 of 255 gives about 0.33 opacity.
		/// </summary>
		public static NSColor SecondaryButtonDisabled = UIExtensions.ColorFromHex( 238, 238, 238, 85);

		public static NSColor LoginWindowBackgroundColor = NSColor.White;
		/// <summary>
		/// Black at 0.7 alpha, so content behind the overlay stays faintly visible.
		/// </summary>
		public static NSColor LoadingOverlayColor = NSColor.Black.ColorWithAlphaComponent (0.7f);
		public static float TransferErrorModalMessageFontSize = 14f;

		public static readonly string UploadDownloadSuccessIconFilename = "icon-checkMark.png";
		public static readonly string UploadDownloadErrorIconFilename = "icon-alert.png";
		public static readonly string AmazonPrimeLogoFilename = "AmazonPrimeLogo";
		public static readonly float ErrorCountLinkMargin = 4f;
		#endregion

		#region Security

		/// <summary>
		/// Filled once, when Constants is first used, from the running user's special folders plus
		/// the root path '/'. Several SpecialFolder values can resolve to the same path, so entries
		/// may repeat. The array is public and writable, so its elements can be replaced at run
		/// time.
		/// </summary>
		public static string[] ProtectedDirectories = new string[]{	
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				Environment.GetFolderPath(Environment.SpecialFolder.CommonTemplates),
				Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
				Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
				Environment.GetFolderPath(Environment.SpecialFolder.Favorites),
				Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
				Environment.GetFolderPath(Environment.SpecialFolder.InternetCache),
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Documents"),
				Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
				Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
				Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
				Environment.GetFolderPath(Environment.SpecialFolder.Personal),
				Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
				Environment.GetFolderPath(Environment.SpecialFolder.Templates),
				Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
				'/'.ToString(),
			};
		#endregion

	}
}
