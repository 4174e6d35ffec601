/*
 * Builds AppKit alert dialogs. GenerateBlankDialogBox configures an NSAlert with its buttons added
 * in the given order, and Confirm uses it to show a modal warning with localized Retry and OK
 * buttons.
 */
using MonoMac.AppKit;
namespace SolraBex
{
    public static class MessageResource
    {
        public static NSAlert GenerateBlankDialogBox(string header, string message, NSAlertStyle alertStyle, NSImageName iconName, params string[] buttons)
        {
            NSAlert alert = new NSAlert();
            foreach (var button in buttons)
            {
                alert.AddButton(button);
            }
            alert.MessageText = header;
            alert.InformativeText = message;
            alert.Icon = NSImage.ImageNamed(iconName);
            alert.AlertStyle = alertStyle;
            return alert;
        }

        public static bool Confirm(string header, string message)
        {
            NSAlert alert = GenerateBlankDialogBox(header, message, NSAlertStyle.Warning, NSImageName.Info,
                I18N.Localized("Retry", "Retry ..."), I18N.Localized("OK", "OK ..."));

            // Blocks until the alert is dismissed and returns true only when the first added
            // button, Retry, is clicked.
            return alert.RunModal() == (int)NSAlertButtonReturn.First;
        }
    }
}
