namespace SolraBex.Utility
{
    /// <summary>
    /// URL's of all the Constant links that will be opened in the browser
    /// </summary>
    public enum UserLink
    {
        Callback,
        TermsOfUse,
        TermsOfUseFlagPage,
        PrivacyNotice,
        ThirdPartyLicenses,
        SendFeedback,
        ForgotPassword,
        NewAccount,
        ManageStorage,
        CDWebFiles,
        CDWebPhotos,
        HelpPage,
        LearnMorePrime,
        LearnMoreiPhoto
    }
}
