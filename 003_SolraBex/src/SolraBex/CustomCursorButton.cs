using System;

using MonoMac.AppKit;
using MonoMac.Foundation;

namespace SolraBex
{
    /// <summary>
    /// Custom cursor button runs takes a cursor and created a tracking area for the full button. 
    /// Button and cell have customized view code to make the full button active.
    /// </summary>
    [Register("CustomCursorButton")]
    public class CustomCursorButton : NSButton
    {
        #region private variables

		/// <summary>
		/// Null means no custom cursor, and ResetCursorRects then falls back to the default
		/// behavior.
		/// </summary>
		NSCursor _cursor;

        NSColor _fontColor;
        NSColor _disabledFontColor;

        NSColor _normalColor;
        NSColor _hoverColor;
        NSColor _clickColor;
        NSColor _disabledColor;

        #endregion

        #region protected variables

        /// <summary>
        /// Hover and press flags pick the color in updateButtonState. Only MouseEntered and
        /// MouseExited change _mouseInside.
        /// </summary>
        protected bool _mouseInside = false;
        protected bool _mouseDown = false;
        protected NSColor _currentColor;

        #endregion

        #region constructors

        public CustomCursorButton(IntPtr handle) : base(handle) 
		{
			Initialize();
		}

		[Export("initWithCoder:")]
        public CustomCursorButton(NSCoder coder) : base(coder)
        {
			Initialize();
        }

        public CustomCursorButton() : base() 
		{
			Initialize();
		}

        #endregion

        #region accessors

        /// <summary>
        /// Cursor that shows over this button
        /// </summary>
		public NSCursor Cursor {
			get { return _cursor; }
			set { 
				_cursor = value;

				// Cursor rects are recomputed immediately so a new cursor takes effect without
				// waiting for the view to be invalidated.
				ResetCursorRects ();
			}
		}

        public override bool Enabled
        {
            get
            {
                return base.Enabled;
            }
            set
            {
                base.Enabled = value;
                // The title color and the cursor depend on Enabled: a disabled button shows the
                // disabled color and the arrow cursor, so both are reapplied.
                updateButtonState();
            }
        }

        public NSColor FontColor
        {
            get { return _fontColor; }
            set
            {
                _fontColor = value;

                // Every color setter reapplies the state so the title color updates at once.
                updateButtonState();
            }
        }

        public NSColor DisabledFontColor
        {
            get { return _disabledFontColor; }
            set
            {
                _disabledFontColor = value;

                updateButtonState();
            }
        }

        public NSColor NormalColor
        {
            get { return _normalColor; }
            set
            {
                _normalColor = value;

                updateButtonState();
            }
        }

        public NSColor HoverColor
        {
            get { return _hoverColor; }
            set
            {
                _hoverColor = value;

                updateButtonState();
            }
        }

        public NSColor ClickColor
        {
            get { return _clickColor; }
            set
            {
                _clickColor = value;

                updateButtonState();
            }
        }

        public NSColor DisabledColor
        {
            get { return _disabledColor; }
            set
            {
                _disabledColor = value;

                updateButtonState();
            }
        }

        #endregion

        #region event methods

        /// <summary>
        /// Initialize the tracking area to enable custom cursor on the full button.
        /// Activate tracking on the button
        /// </summary>
        void Initialize()
		{
			//create an NSTrackingArea object
			var trackingArea = new NSTrackingArea (Bounds, (NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveAlways), this, null);

			//add the trackingArea object to our view
			AddTrackingArea (trackingArea);
		}

        /// <summary>
        /// Init the button state
        /// </summary>
        public override void AwakeFromNib()
        {
            // Applies the initial color once the nib has set its properties.
            updateButtonState();
        }

        /// <summary>
        /// Override to set cursor rect from active trackerarea.
        /// </summary>
        public override void ResetCursorRects()
        {
            // With a custom cursor set, the whole bounds get that cursor while enabled and the
            // arrow while disabled.
            if (Cursor != null && NSCursor.ArrowCursor != null)
            {
                AddCursorRect(Bounds, Enabled ? Cursor : NSCursor.ArrowCursor);
            } else {
                base.ResetCursorRects();
            }
        }

        /// <summary>
        /// Update the button state, found in the tracking area.
        /// <see cref="MonoMac.AppKit.NSResponder"/>
        /// </summary>
        /// <param name="theEvent">the Event to handle</param>
        public override void MouseEntered(NSEvent theEvent)
        {
            // Hover state is ignored while the button is disabled, so the disabled color is kept.
            if (Enabled)
            {
                this._mouseInside = true;

                updateButtonState();
            }
        }

        /// <summary>
        /// Update the button state, found in the tracking area.
        /// <see cref="MonoMac.AppKit.NSResponder"/>
        /// </summary>
        /// <param name="theEvent">the Event to handle</param>
        public override void MouseExited(NSEvent theEvent)
        {
            if (Enabled)
            {
                this._mouseInside = false;

                updateButtonState();
            }
        }

        #endregion

        #region protected methods

        /// <summary>
        /// Update the button display states.
        /// </summary>
        protected virtual void updateButtonState()
        {
            // Precedence is disabled, then pressed, then hover, then normal.
            if (!Enabled)
            {
                this._currentColor = DisabledColor;
            }
			else if (_mouseDown)
            {
                this._currentColor = ClickColor;
            }
            else if (_mouseInside)
            {
                this._currentColor = HoverColor;
            }
            else
            {
                this._currentColor = NormalColor;
            }

            setForegroundColor(_currentColor);

            ResetCursorRects();
        }

        protected void setForegroundColor(NSColor color)
        {
            // A color left unset (null) leaves the title's current color untouched.
            if (color == null)
            {
                return;
            }

            // Copies the existing title so its font and other attributes are kept; only the
            // foreground color is replaced across the full length.
            NSMutableAttributedString newString = new NSMutableAttributedString(this.Cell.AttributedTitle);

            newString.AddAttribute(NSAttributedString.ForegroundColorAttributeName, color, new NSRange(0, newString.Length));

            this.Cell.AttributedTitle = newString;


        }
        #endregion
    }
}
