/*
 * Builds the welcome panel of the portal window as a plain NSView tree. CreateView sizes and
 * colors the root view and draws a one-point right border on its layer. It then calls
 * InitWelcomeViewTitle and InitWelcomeInfoPanel, which add a centered title, two pictures and a
 * caption block under each picture. Every position and size comes from AuthPortalWindowConstants,
 * except the caption blocks, which are laid out from their measured text. Nothing is kept between
 * calls, so each CreateView returns a fresh view.
 */
using System.Drawing;

using MonoMac.AppKit;
using MonoMac.CoreGraphics;
using MonoMac.CoreAnimation;
using MonoMac.Foundation;

using SolraBex;


namespace CloudDriveCore
{
    public class AuthPortalWelcomeView
    {
        public AuthPortalWelcomeView()
        {
        }

        public NSView CreateView()
        {
            var welcomeView = new NSView();
            welcomeView.SetFrameOrigin(AuthPortalWindowConstants.Origin);
            welcomeView.SetFrameSize(AuthPortalWindowConstants.AuthPortalWelcomeViewSize);

            // Besides coloring, this turns on layer backing, so welcomeView.Layer exists when the
            // border sublayer is added below; moving this step after that one would leave no layer
            // to add to.
            welcomeView.SetBackgroundColor(AuthPortalWindowConstants.WelcomeViewBackgroundColor);

            var lineLayer = new CALayer();
            lineLayer.BorderColor = AuthPortalWindowConstants.WelcomeScreenRightBorderColor;
            lineLayer.BorderWidth = 1;
            // A 1-point strip along the right edge: with the 550×600 size it sits at x = 549, y =
            // 0 and is 600 high, and its 1-point border fills it so it reads as a vertical line.
            lineLayer.Frame = new RectangleF(welcomeView.Frame.Width - 1, 0, 1, welcomeView.Frame.Height);
            welcomeView.Layer.AddSublayer(lineLayer);

            InitWelcomeViewTitle(welcomeView);
            InitWelcomeInfoPanel(welcomeView);

            return welcomeView;
        }


        private void InitWelcomeViewTitle(NSView _welcomeView)
        {
            var titleTextView = new NSTextView();
            titleTextView.SetFrameOrigin(AuthPortalWindowConstants.WelcomeViewTitleLocation);
            // Full panel width, with a height equal to the font size (32); SizeToFit below then
            // resizes the view to the laid-out text.
            titleTextView.SetFrameSize(new SizeF(AuthPortalWindowConstants.AuthPortalWelcomeViewSize.Width, AuthPortalWindowConstants.WelcomeViewTitleTextSize));
            titleTextView.BackgroundColor = NSColor.Clear;

            // Read-only and unselectable, so the text view acts as a static label.
            titleTextView.Editable = false;
            titleTextView.Selectable = false;

            var textStorage = titleTextView.TextStorage;
            var attrString = new NSMutableAttributedString(I18N.Localized("WelcomeScreenTitleMessage", "Welcome to Cloud Drive..."));

            var titleStringAttributes = new NSStringAttributes()
                .ForegroundColor(AuthPortalWindowConstants.WelcomeViewTitleTextColor)
                .Font(NSFont.FromFontName(AuthPortalWindowConstants.HelveticaLightFont, AuthPortalWindowConstants.WelcomeViewTitleTextSize));

            var titleParaStyle = new NSMutableParagraphStyle();
            titleParaStyle.Alignment = NSTextAlignment.Center;
            // Color, font and centered paragraph style are applied over the whole localized
            // string, and the result replaces the text view's content.
            textStorage.SetString(attrString.AddAttributes(titleStringAttributes.ParagraphStyle(titleParaStyle)));

            titleTextView.SizeToFit();

            _welcomeView.AddSubview(titleTextView);
        }

        private NSImageView FetchWelcomeImage(PointF location, SizeF dimensions, string imageName)
        {
            var _imageView = new NSImageView();
            _imageView.SetFrameOrigin(location);
            _imageView.SetFrameSize(dimensions);
            _imageView.SetBackgroundColor(NSColor.Clear.CGColor);

            // If the named image is not in the main bundle, the image view is still returned,
            // sized and positioned but empty.
            var imagePath = NSBundle.MainBundle.PathForImageResource(imageName);
            if (imagePath != null)
            {
                _imageView.Image = new NSImage(imagePath);
                _imageView.ImageAlignment = NSImageAlignment.Top;
            }

            return _imageView;
        }

        /// <summary>
        /// Stacks a title over a description inside one container and places the container just
        /// below imageLocation. Both text views are sized to fit first, because the container's
        /// origin and height depend on their measured heights. Example: if they measure 19 and 57
        /// with the image origin at y = 246, the container sits at y = 246 − 19 − 57 − 6 = 164 and
        /// is 79 high. The description is at y = 0 and the title at y = 60, leaving a 3-point gap.
        /// The container takes the description's width.
        /// </summary>
        private NSView FetchWelcomeImageTextMessageView(SizeF titleDimensions, PointF imageLocation, SizeF descDimensions, string messageTitle, string messageDesc)
        {
            var _view = new NSView();

            var titleTextView = new NSTextView();
            titleTextView.SetFrameSize(titleDimensions);
            titleTextView.BackgroundColor = NSColor.Clear;

            titleTextView.Editable = false;
            titleTextView.Selectable = false;

            var titleTextStorage = titleTextView.TextStorage;
            var titleAttrString = new NSMutableAttributedString(messageTitle);

            var titleStringAttributes = new NSStringAttributes()
                .ForegroundColor(AuthPortalWindowConstants.WelcomeViewTitleTextColor)
                .Font(NSFont.FromFontName(AuthPortalWindowConstants.HelveticaLightFont, AuthPortalWindowConstants.WelcomeImageTextFontSize));

            var titleParaStyle = new NSMutableParagraphStyle();
            titleParaStyle.Alignment = NSTextAlignment.Left;
            titleTextStorage.SetString(titleAttrString.AddAttributes(titleStringAttributes.ParagraphStyle(titleParaStyle)));

            titleTextView.SizeToFit();


            var descTextView = new NSTextView();
            descTextView.SetFrameSize(descDimensions);
            descTextView.BackgroundColor = NSColor.Clear;

            descTextView.Editable = false;
            descTextView.Selectable = false;

            var descTextStorage = descTextView.TextStorage;
            var descAttrString = new NSMutableAttributedString(messageDesc);

            var descStringAttributes = new NSStringAttributes()
                .ForegroundColor(AuthPortalWindowConstants.WelcomeTextDescColor)
                .Font(NSFont.FromFontName(AuthPortalWindowConstants.HelveticaLightFont, AuthPortalWindowConstants.WelcomeImageTextFontSize));

            // A new style object with 3-point line spacing, so the description does not share the
            // title's style.
            titleParaStyle = new NSMutableParagraphStyle();
            titleParaStyle.Alignment = NSTextAlignment.Left;
            titleParaStyle.LineSpacing = 3.0f;
            descTextStorage.SetString(descAttrString.AddAttributes(descStringAttributes.ParagraphStyle(titleParaStyle)));

            descTextView.SizeToFit();


            _view.SetFrameOrigin(new PointF(imageLocation.X, 
                imageLocation.Y - titleTextView.Frame.Height - descTextView.Frame.Height - 6));

            _view.SetFrameSize(new SizeF(descTextView.Frame.Width, titleTextView.Frame.Height + descTextView.Frame.Height + 3));

            // RectangleF.Bottom is Y + Height, which on AppKit's upward y axis is the
            // description's top edge, so the title sits 3 points above it.
            titleTextView.SetFrameOrigin(new PointF(0f, descTextView.Frame.Bottom + 3));
            descTextView.SetFrameOrigin(AuthPortalWindowConstants.Origin);


            _view.AddSubview(titleTextView);
            _view.AddSubview(descTextView);

            return _view;
        }

        /// <summary>
        /// The pictures and caption blocks are added to the welcome view itself, not to
        /// _welcomeInfoPanel, so their location constants are in welcome-view coordinates; the
        /// panel is added last and so lies above them in z-order.
        /// </summary>
        private void InitWelcomeInfoPanel(NSView _welcomeView)
        {
            var _welcomeInfoPanel = new NSView();
            _welcomeInfoPanel.SetFrameOrigin(AuthPortalWindowConstants.WelcomeInfoPanelLocation);
            _welcomeInfoPanel.SetFrameSize(AuthPortalWindowConstants.WelcomeInfoPanelSize);

            _welcomeView.AddSubview(FetchWelcomeImage(
                AuthPortalWindowConstants.WelcomeImage1ContainerLocation, 
                AuthPortalWindowConstants.WelcomeImage1ContainerSize,
                AuthPortalWindowConstants.WelcomeImage1Name));

            _welcomeView.AddSubview(FetchWelcomeImage(
                AuthPortalWindowConstants.WelcomeImage2ContainerLocation, 
                AuthPortalWindowConstants.WelcomeImage2ContainerSize,
                AuthPortalWindowConstants.WelcomeImage2Name));

            // Each caption is anchored at the same location constant as its picture, so it hangs
            // directly below that picture.
            _welcomeView.AddSubview(FetchWelcomeImageTextMessageView(
                AuthPortalWindowConstants.WelcomeImageTextTitle1Size,
                AuthPortalWindowConstants.WelcomeImage1ContainerLocation,
                AuthPortalWindowConstants.WelcomeImageTextDesc1Size,
                I18N.Localized("WelcomeImageText1Title", "Upload safely..."),
                I18N.Localized("WelcomeImageText1Desc", "Image 1 Desc...")
            ));

            _welcomeView.AddSubview(FetchWelcomeImageTextMessageView(
                AuthPortalWindowConstants.WelcomeImageTextTitle2Size,
                AuthPortalWindowConstants.WelcomeImage2ContainerLocation,
                AuthPortalWindowConstants.WelcomeImageTextDesc2Size,
                I18N.Localized("WelcomeImageText2Title", "Upload safely..."),
                I18N.Localized("WelcomeImageText2Desc", "Image 2 Desc...")
            ));

            _welcomeView.AddSubview(_welcomeInfoPanel);
        }
    }
}
