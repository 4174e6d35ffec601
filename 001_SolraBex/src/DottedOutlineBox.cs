/*
 * A custom-drawn NSBox that strokes a dashed, rounded border just inside its bounds. It recolours
 * that border to match the drag-and-drop and download state it reads from its
 * MainWindowController. Setting DraggingFiles recolours the border and tells the controller to
 * show or hide the drop-files box.
 */
using System;
using MonoMac.Foundation;
using MonoMac.AppKit;
using System.Drawing;

namespace SolraBex
{
	[Register ("DottedOutlineBox")]
	public class DottedOutlineBox :NSBox
	{
		private readonly float _cornerRadius = 4f;
		/// <summary>
		/// Negative, so Inflate in DrawRect shrinks the frame by 2 points on each side, keeping the
		/// 2-point stroke inside the view.
		/// </summary>
		private readonly float _innerPadding = -2f;
		/// <summary>
		/// Dash pattern of 12-point dashes separated by 4-point gaps.
		/// </summary>
		private readonly float[] _borderPattern = new float[]{ 12, 4 };
		private readonly float _borderWidth = 2f;

		private readonly NSColor _borderColor = UIExtensions.ColorFromHex(229, 229, 229, 255);
		private readonly NSColor _hoverColor = NSColor.DarkGray;

		private bool _draggingFiles;

		private MainWindowController myMainWindowController;
		
		public DottedOutlineBox (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public DottedOutlineBox (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public bool DraggingFiles{
			get {
				return _draggingFiles;
			}
			set {
				_draggingFiles = value;
				updateBorderColor();
				if(value){
					myMainWindowController.ShowDropFilesBox();
				}else{
					myMainWindowController.HideDropFilesBox();
				}
			}

		}

		public MainWindowController MyMainWindowController {
			get {
				return myMainWindowController;
			}
			// Also registers this box as the controller's MyDottedBox; this must be set before
			// DraggingFiles or updateBorderColor is used, since both read the controller.
			set {
				myMainWindowController = value;
				MyMainWindowController.MyDottedBox = this;
			}
		}

		void Initialize ()
		{
		}

		public override void AwakeFromNib ()
		{
			BoxType = NSBoxType.NSBoxCustom;
			BorderColor = _borderColor;
		}

		public override void DrawRect (System.Drawing.RectangleF dirtyRect)
		{
			base.DrawRect (dirtyRect);
			RectangleF frame = new RectangleF (this.Bounds.Location, this.Bounds.Size);
			frame.Inflate (_innerPadding, _innerPadding);
			NSBezierPath path = NSBezierPath.FromRoundedRect (frame, _cornerRadius, _cornerRadius);
			BorderColor.SetStroke ();
			path.LineWidth = _borderWidth;
			path.SetLineDash(_borderPattern, 0);
			path.Stroke ();
		}

		public void updateBorderColor(){
			// Downloading takes priority: the border takes the box's fill colour, whatever the
			// drag state.
			if (MyMainWindowController.IsCurrentlyDownloading) {
				BorderColor = FillColor;
			} else if (_draggingFiles && MyMainWindowController.IsUploadFilesButtonEnabled) {
				BorderColor = _hoverColor;
			} else {
				BorderColor = _borderColor;
			}
			setBorderColor (BorderColor);
		}

		public void setBorderColor(NSColor color){
			if (color != null) {
				BorderColor = color;
			}
		}
	}
}
