using System.Globalization;

namespace Platform.Utility
{
    public static class LocationUtility
    {
        /// <summary>
        /// The user's locale with its region, e.g. "en-GB"; a locale without a region gets its
        /// usual one, and no locale at all is taken as "en-US".
        /// </summary>
        public static string GetLocaleAndRegion()
        {
            var name = CultureInfo.CurrentCulture.Name;
            return string.IsNullOrEmpty(name) ? "en-US" : CultureInfo.CreateSpecificCulture(name).Name;
        }

        /// <summary>
        /// The two-letter code of the user's region, e.g. "GB".
        /// </summary>
        public static string GetRegion()
        {
            return new RegionInfo(GetLocaleAndRegion()).TwoLetterISORegionName;
        }
    }
}
