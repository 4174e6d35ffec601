// Stand-in for Cocoa/CoreGraphics: a color value.
namespace MonoMac.CoreGraphics
{
    public class CGColor
    {
        public CGColor(float red, float green, float blue, float alpha) { }
    }
}
