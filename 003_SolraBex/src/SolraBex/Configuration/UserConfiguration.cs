/*
 * Declares user identity fields and the link table for user-facing pages. UserInfo mixes plain
 * mutable static fields, which other code writes directly, with one Configurable for the user
 * name; for example, ADriveConfigurationSource.SetCustomerId sets CustomerID. UserLinks holds a
 * Remote-tagged map from link names to URL format strings, in which {0} marks where a domain goes.
 */
using System;
using System.Collections.Generic;

namespace SolraBex.Configuration
{
    [ConfigurableOptions(ConfigurableOption.User)]
    public static class UserInfo
    {
        /// <summary>
        /// Starts equal to DefaultCustomerID, so comparing the two shows whether a customer id has
        /// been assigned since startup.
        /// </summary>
        public static String CustomerID = "UNKNOWN_CUSTOMER";

        public readonly static String DefaultCustomerID = "UNKNOWN_CUSTOMER";

        /// <summary>
        /// Two-letter code in the same form as the RegionMapByCountry keys in PandaConfiguration.
        /// </summary>
        public static String AuthCountry = "US";

        public static String Domain = "amazon.com";

        /// <summary>
        /// Unlike the plain fields above, Name goes through the Configurable mechanism and starts
        /// as an empty string.
        /// </summary>
        public readonly static Configurable<String> Name =
            new Configurable<String>(() => UserInfo.Name, string.Empty);
    }

    [ConfigurableOptions(ConfigurableOption.Remote)]
    public static class UserLinks
    {
        // Shared url formats
        private const String DesktopUrlFormat = "https://www.{0}/clouddrive/desktop/";
        /// <summary>
        /// Both formats are constants, so the concatenations below are resolved at compile time and
        /// each resulting entry keeps a single {0} placeholder.
        /// </summary>
        private const String WebUrlFormat = "https://www.{0}/";
        /// <summary>
        /// Keys are the enum members' names via ToString, so renaming a member changes its key. A
        /// duplicate key would make the collection initializer throw while the class is being
        /// initialised. TermsOfUseFlagPage contains no {0}, so its domain stays fixed.
        /// LearnMorePrime writes out the same text that WebUrlFormat plus the prime suffix would
        /// give. The final string array holds free-text descriptions passed alongside the map.
        /// </summary>
        public static readonly Configurable<Dictionary<string, string>> LinkFormats =
            new Configurable<Dictionary<string, string>>(() => UserLinks.LinkFormats,
                                                         new Dictionary<string, string>()
                                                         {
                                                             // Desktop Urls
                                                             { Utility.UserLink.ForgotPassword.ToString(), DesktopUrlFormat + "forgotpassword" },
                                                             { Utility.UserLink.NewAccount.ToString(), DesktopUrlFormat + "newuser" },
                                                             { Utility.UserLink.PrivacyNotice.ToString(), DesktopUrlFormat + "privacy" },
                                                             { Utility.UserLink.SendFeedback.ToString(), DesktopUrlFormat + "feedback" },
                                                             { Utility.UserLink.ThirdPartyLicenses.ToString(), DesktopUrlFormat + "thirdpartylicenses" },
                                                             { Utility.UserLink.ManageStorage.ToString(), DesktopUrlFormat + "manage" },
                                                             
                                                             // Web Urls (Cloud Storage)
                                                             { Utility.UserLink.CDWebFiles.ToString(), WebUrlFormat + "clouddrive?sf=1" },
                                                             { Utility.UserLink.CDWebPhotos.ToString(), WebUrlFormat + "gp/photos" },

                                                             // Url to the help desk for Cloud Storages client and others
                                                             { Utility.UserLink.HelpPage.ToString(), DesktopUrlFormat + "help" },
                                                             
                                                             // Legacy terms - which links to something similar to termsofuse now.
                                                             { Utility.UserLink.TermsOfUse.ToString(), DesktopUrlFormat + "termsofuse" },

                                                             // This links to a page with a responsibility matrix for which files/folders/albums might be considered personal or business content
                                                             { Utility.UserLink.TermsOfUseFlagPage.ToString(), "https://www.amazon.com/cd/tou/flagpage" },
                                                             
                                                             { Utility.UserLink.LearnMorePrime.ToString(), "https://www.{0}/prime" },
                                                             { Utility.UserLink.LearnMoreiPhoto.ToString(), DesktopUrlFormat + "iphoto" },

                                                         },
                                                         new[] {
                                                         "LinkFormats is the domain independent short Uris to CloudDrive.",
                                                         "{0} indicates where the user's domain will be inserted.",
                                                         "Generally this is updated as the app is updated."
                                                         });
    }
}
