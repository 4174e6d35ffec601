/*
 * Holds the fixed geometry, colors, font names and image resource names for the portal window and
 * its welcome panel. ColorFromHex turns 0–255 channel values into device colors. The numbers fit
 * together: the 880-point window is the 550-point welcome view followed by the 330-point container
 * placed at x = 550, and both are 600 high. Every value is a static readonly field, set once when
 * the class is first used.
 */
using System.Drawing;

using MonoMac.AppKit;
using MonoMac.CoreGraphics;

namespace CloudDriveCore
{
    public static class AuthPortalWindowConstants
    {
        /// <summary>
        /// Each channel is divided by 255, so 246 becomes about 0.965. Alpha defaults to 255, fully
        /// opaque. Values outside 0–255 are passed on as they are.
        /// </summary>
        public static NSColor ColorFromHex(int r, int g, int b, int a = 255)
        {
            return NSColor.FromDeviceRgba(r / 255F, g / 255F, b / 255F, a / 255F);
        }

        public static readonly PointF Origin = new PointF(0f, 0f);
        public static readonly CGColor White = NSColor.White.CGColor;
        public static readonly string HelveticaFont = "Helvetica";
        public static readonly string HelveticaNeue = "HelveticaNeue";
        public static readonly string AuthPortalSignInUrlPart = "/ap/signin";

        public static readonly PointF AuthPortalContainerLocation = new PointF (550, 0);
        public static readonly SizeF AuthPortalContainerSize = new SizeF (330, 600);

        public static readonly SizeF BackButtonSize = new SizeF (150, 20);

        public static readonly SizeF AuthPortalWindowSize = new SizeF (880, 600);

        public static readonly NSColor NoNetworkAuthPortalTitleTextColor = ColorFromHex (27, 33, 35);
        public static readonly NSColor NoNetworkAuthPortalDescTextColor = ColorFromHex (88, 88, 88);
		public static readonly string NoNetworkAlertIconName = "signin-alert";
        public static readonly SizeF NoNetworkAlertIconSize = new SizeF (30, 25);


        public static readonly SizeF BackPanelSize = new SizeF (330, 40);
        public static readonly NSColor BackPanelBackgroundColor = ColorFromHex (229, 229, 229);
        public static readonly NSColor BackButtonTextColor = ColorFromHex (13, 115, 255);
        public static readonly float BackButtonTextSize = 12;

        public static readonly string BackButtonImageName = "signinBackArrow";
        public static readonly SizeF BackButtonImageSize = new SizeF (6, 11);

        public static readonly NSColor BackPanelBorderColor = ColorFromHex (204, 204, 204);

        public static readonly SizeF AuthPortalWelcomeViewSize = new SizeF (550, 600);
        /// <summary>
        /// Stored as a CGColor because it goes to a layer through SetBackgroundColor, unlike the
        /// NSColor fields used for text.
        /// </summary>
        public static readonly CGColor WelcomeViewBackgroundColor = ColorFromHex (246, 246, 246).CGColor;

        public static readonly NSColor WelcomeViewTitleTextColor = ColorFromHex (27, 33, 35);
        public static readonly float WelcomeViewTitleTextSize = 32;

        /// <summary>
        /// AppKit's y axis grows upward, so 430 puts the title near the top of the 600-high welcome
        /// view.
        /// </summary>
        public static readonly PointF WelcomeViewTitleLocation = new PointF (0, 430);
        public static readonly CGColor WelcomeScreenRightBorderColor = ColorFromHex(212, 212, 212).CGColor;

        public static readonly string HelveticaLightFont = "Helvetica-Light";

        public static readonly string WelcomeImage1Name = "signin-img1";
        public static readonly string WelcomeImage2Name = "signin-img2";
        /// <summary>
        /// Caption blocks are laid out downward from these origins, so moving a picture also moves
        /// its caption.
        /// </summary>
        public static readonly PointF WelcomeImage1ContainerLocation = new PointF (40, 246);
        public static readonly SizeF WelcomeImage1ContainerSize = new SizeF (196, 138);
        public static readonly PointF WelcomeImage2ContainerLocation = new PointF (310, 246);
        public static readonly SizeF WelcomeImage2ContainerSize = new SizeF (204, 136);

        public static readonly PointF WelcomeImageTextTitle1Location = new PointF (30, 167);
        public static readonly SizeF WelcomeImageTextTitle1Size = new SizeF (208, 19);
        public static readonly PointF WelcomeImageTextDesc1Location = new PointF (30, 93);
        public static readonly SizeF WelcomeImageTextDesc1Size = new SizeF (208, 76);

        public static readonly PointF WelcomeImageTextTitle2Location = new PointF (305, 167);
        public static readonly SizeF WelcomeImageTextTitle2Size = new SizeF (230, 19);
        public static readonly PointF WelcomeImageTextDesc2Location = new PointF (305, 112);
		public static readonly SizeF WelcomeImageTextDesc2Size = new SizeF (230, 57);
        public static readonly NSColor WelcomeTextDescColor = ColorFromHex (99, 99, 99);
        public static readonly float WelcomeImageTextFontSize = 13;

        public static readonly PointF WelcomeInfoPanelLocation = new PointF (0, 100);
        /// <summary>
        /// Static field initializers run in textual order, so AuthPortalWelcomeViewSize must stay
        /// declared above this line or its width would read as zero here.
        /// </summary>
        public static readonly SizeF WelcomeInfoPanelSize = new SizeF (AuthPortalWelcomeViewSize.Width, 210);


    }
}
