using MonoMac.AppKit;

namespace Platform.Utility
{
    public static class Pickers
    {
        /// <summary>
        /// Shows a message with an OK button. It may be called from any thread: the alert runs on
        /// the main thread and the caller does not wait for it.
        /// </summary>
        public static void Message(string title, string message)
        {
            var alert = new NSAlert { MessageText = title, InformativeText = message };
            alert.BeginInvokeOnMainThread(() => alert.RunModal());
        }
    }
}
