/*
 * An NSButton subclass, registered with the Objective-C runtime so nibs can create it, that shows
 * a chosen cursor over its whole bounds while enabled and the arrow cursor while disabled. Setting
 * either Cursor or Enabled calls ResetCursorRects, so the cursor area is rebuilt whenever one of
 * them changes. While Cursor is null, the button falls back to the base cursor handling.
 */
using System;
using System.Linq;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace SolraBex
{
    [Register("CustomCursorButton")]
    public class CustomCursorButton : NSButton
    {
        private NSCursor _cursor;

        #region Constructors

        // Called when created from unmanaged code
        public CustomCursorButton(IntPtr handle) : base(handle)
        {
            Initialize();
        }
        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public CustomCursorButton(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        void Initialize()
        {
        }
        #endregion

        public NSCursor Cursor
        {
            get { return _cursor; }
            set
            {
                _cursor = value;
                // Without this call, the old cursor rect would stay in place until AppKit next
                // invalidated the view.
                this.ResetCursorRects();
            }
        }

        public override bool Enabled
        {
            get { return base.Enabled; }
            set
            {
                base.Enabled = value;
                // This rebuilds the rect so the cursor switches between Cursor and the arrow as
                // soon as the button is enabled or disabled.
                this.ResetCursorRects();
            }
        }

        public override void AwakeFromNib()
        {
        }

        public override void ResetCursorRects()
        {
            if (Cursor != null && NSCursor.ArrowCursor != null)
            {
                // Old rects are discarded first so that exactly one rect covers the bounds, rather
                // than stacking one rect on each reset.
                this.DiscardCursorRects();
                this.AddCursorRect(this.Bounds, Enabled ? Cursor : NSCursor.ArrowCursor);
            }
            else
            {
                base.ResetCursorRects();
            }
        }
    }
}
