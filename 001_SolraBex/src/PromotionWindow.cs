/*
 * NSWindow subclass registered with Objective-C as PromotionWindow so interface files can create
 * it; both native constructors call Initialize, which is empty.
 */
using System;
using MonoMac.Foundation;
using MonoMac.AppKit;
using MonoMac.CoreAnimation;
using SolraBex.Utility;

namespace SolraBex
{
    [Register("PromotionWindow")]
    public class PromotionWindow : NSWindow
    {
        public PromotionWindow(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public PromotionWindow(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        void Initialize()
        {
        }

        private void ReleaseDesignerOutlets()
        {
        }
    }

}
