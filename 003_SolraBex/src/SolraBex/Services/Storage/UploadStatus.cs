namespace SolraBex.Services.Storage		
{
    public enum UploadStatus
    {
        /// <summary>
        /// Unset is 0, so default(UploadStatus) and a field that was never assigned both read as
        /// Unset.
        /// </summary>
        Unset,            // We have not set a status for the upload (defaulting to Success, if there wasn't an error in sending request)
        Success,          // Just a success!
        AccessDenied,     // Not Authorized
        Cancelled,        // Cancelled
        FileNotFound,     // The file to be uploaded was not found
        FileTooLarge,     // File limit size exceeded (100MB)
        OutOfStorage,     // Either out of storage or Unlimited account
        TransientError,   // Unknown Error (possibly a Network Failure)
    }
}
