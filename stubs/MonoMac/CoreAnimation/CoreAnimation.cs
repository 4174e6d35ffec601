// Stand-in for Cocoa/CoreAnimation: layers keep what is set; nothing is drawn.
using System.Collections.Generic;
using System.Drawing;
using MonoMac.CoreGraphics;
using MonoMac.Foundation;

namespace MonoMac.CoreAnimation
{
    public class CALayer : NSObject
    {
        readonly List<CALayer> _sublayers = new List<CALayer>();

        public CGColor BorderColor { get; set; }
        public float BorderWidth { get; set; }
        public CGColor BackgroundColor { get; set; }
        public RectangleF Frame { get; set; }

        public void AddSublayer(CALayer layer) { _sublayers.Add(layer); }
    }
}
