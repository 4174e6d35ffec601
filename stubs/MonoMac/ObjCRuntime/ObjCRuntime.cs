// Stand-in for Cocoa/ObjCRuntime: selectors are names that NSApplication.SendAction looks up on [Export]/[Action] methods.
namespace MonoMac.ObjCRuntime
{
    public class Selector
    {
        public Selector(string name) { Name = name; }
        public string Name { get; private set; }
    }
}
