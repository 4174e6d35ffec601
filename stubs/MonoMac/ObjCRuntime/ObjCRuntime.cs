// Stand-in for Cocoa/ObjCRuntime: selectors are names that NSApplication.SendAction looks up on [Export]/[Action] methods.
namespace MonoMac.ObjCRuntime
{
    public class Selector
    {
        public Selector(string name) { Name = name; }
        public string Name { get; private set; }
        public override bool Equals(object obj) => obj is Selector other && other.Name == Name;
        public override int GetHashCode() => Name == null ? 0 : Name.GetHashCode();
        public override string ToString() => Name;
    }
}
