using System.Globalization;

namespace SolraBex.Configuration.Items
{
    public static class LocaleConfiguration
    {
        /// <summary>
        /// The user's interface language, such as en-US.
        /// </summary>
        public static CultureInfo Language
        {
            get { return CultureInfo.CurrentUICulture; }
        }
    }
}
