namespace SolraBex.Diagnostics.Metrics
{
    public enum BusinessMetricEventName
    {
        /// <summary>
        /// Values are explicit, so reordering members keeps existing numbers. A new member must
        /// take the next unused number, currently 51.
        /// </summary>
        None = 0,                               // No business event name specified
        ClientFirstStart = 1,                   // Application first time start.
        AppLaunched = 2,                        // Client app launched
        SessionStart = 3,                       // Cloud Drive app session starts after successful login
        SessionStop = 4,                        // Cloud Drive app session stops, when the app is closed
        /// <summary>
        /// The code name and its trailing comment describe different outcomes. The enum value
        /// itself is what gets reported.
        /// </summary>
        Login = 5,                              // Login failed
        ExistingLogin = 6,                      // Existing user logged in
        Logout = 7,                             // Logout
        NewUser = 8,                            // New user created
        SignInSuccess = 9,                      // User sign in successful
        LaunchAfterCrash = 10,                  // Cloud Drive app is restarted after abnormal termination
        LaunchClean = 11,                       // Cloud Drive app is normally restarted.
        SyncUninstalled = 12,                   // Client OS forced uninstall.
        /// <summary>
        /// Values 11 through 19 and 43 through 50 pair with the metric comments on each line.
        /// Numbers must not be reused for new meanings.
        /// </summary>
        DuplicateFileSkipped = 13,              // Upload duplication: skip upload and maintain 2 copies
        DuplicateFileOverwritten = 14,          // Upload duplication: overwrite existing file
        DropFilesInWindow = 15,                 // User drags and drops files on the main client window
        UserOutOfStorage = 16,                  // User ran out of storage
        ButtonClicked = 17,                     // Download button clicked
        ClickedDownload = 18,                   // View: Download Menu option is clicked (metric C0009)
        DuplicationEncountered = 19,            // Slow-motion Upload duplication: user encounters multiple duplicate files
        OverQuota = 20,                         // Out of account quota - metric C0003
        ServiceCall = 21,                       // Service call
        NetworkDisconnectedDuringDownload = 22, // Network connection is lost while downloading a file
        ComputerSuspendingDuringDownload = 23,  // Computer enters sleep mode while a download is in progress
        NetworkDisconnectedDuringUpload = 24,   // Network connection is lost while uploading a file
        ComputerSuspendingDuringUpload = 25,    // Computer enters sleep mode while an upload is in progress
        FirstInstall = 26,                      // First time install
        LinkCrashed = 27,                       // The client crashed during the first-time install/link process
        UnableToLaunchLink = 28,                // The client tried to launch the link process but was unable to do so
        DefaultBrowserNotFound = 29,            // The client required to find the default browser in order to load sign in
        UserHasIE = 30,                         // IE detected on import browser scan
        UserHasFirefox = 31,                    // FF detected on import browser scan
        UserHasChrome = 32,                     // Chrome detected on import browser scan
        DefaultBrowserIsFF = 33,                // The user has started the linking process with firefox
        DefaultBrowserIsChrome = 34,            // The user has started the linking process with chrome
        DefaultBrowserIsIE = 35,                // The user has started the linking process with IE
        UserClosedNearQuotaBanner = 36,         // The user closed the near quota banner
        UserSawNearQuotaBanner = 37,            // The user saw the near quota banner
        UserSawOverQuotaBanner = 38,            // The user saw the over quota banner
        CustomerSawPricingChange = 39,          // The popup "Webpage needs to be open" has been displayed to the user
        CustomerManuallyClosedPricingWindow = 40,   // The popup "Webpage needs to be open" has been closed by the user manually
        CustomerSawOverQuotaPopUp = 41,         // The "Out of space/Over quota" popup has been displayed to the user
        CustomerClickedManageStorageFromPopUp = 42, // The "Out of space/Over quota" popup has been closed by the user manually (M0026a)
        DownloadInitiated = 43,                 // A user initiates a Download
        DownloadCancelled = 44,                 // A Download Cancelled, user intent
        DownloadCompleted = 45,                 // A Download Completes
        /// <summary>
        /// Logged only when the session uploaded at least one file. Folders are reported separately
        /// by 47.
        /// </summary>
        FilesUploaded = 46,                     // Metric logged at the end of upload if at least one file was uploaded.
        FoldersUploaded = 47,                   // Metric logged at the end of upload if at least one folder was uploaded.
        UploadCancelled = 48,                   // Metric logged when user intentionally cancels an upload session to abort all uploads
        UploadCompleted = 49,                   // Metric logged when the upload session completes and provides overall success/failure/cancelled summary of uploads (includes files and folders)
        ViewedErrors = 50                       // Metric logged when the user opens the Errors Viewer window.
    }
}
