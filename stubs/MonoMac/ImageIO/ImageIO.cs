// Stand-in for Cocoa/ImageIO: the parts only import the namespace.
namespace MonoMac.ImageIO
{
    static class ImageIONamespace
    {
    }
}
