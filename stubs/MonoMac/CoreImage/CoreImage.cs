// Stand-in for Cocoa/CoreImage: a named filter that keeps its input values (NSObject key-value storage).
using MonoMac.Foundation;

namespace MonoMac.CoreImage
{
    public class CIFilter : NSObject
    {
        CIFilter(string name) { }

        public static CIFilter FromName(string filterName) => new CIFilter(filterName);

        public void SetDefaults() { }
    }
}
