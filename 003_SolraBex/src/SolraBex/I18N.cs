using MonoMac.Foundation;

namespace SolraBex
{
    /// <summary>
    /// User-visible text by key, from the app's strings table (en.lproj/Localizable.strings).
    /// </summary>
    public static class I18N
    {
        /// <summary>
        /// A key the table lacks yields the fallback, or the key itself when there is none.
        /// </summary>
        public static string Localized(string key, string fallback = null)
        {
            return NSBundle.MainBundle.LocalizedString(key, fallback, null);
        }
    }
}
