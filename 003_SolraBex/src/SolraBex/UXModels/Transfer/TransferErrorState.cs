namespace SolraBex.UXModels.Transfer
{
    /// <summary>
    /// Possible states for the current transfer to be in
    /// </summary>
    public enum TransferErrorState
    {
        /// <summary>
        /// Members have no explicit values, so their numbers depend on their order. Add new states
        /// at the end and never reorder them, or any stored or logged numbers will be misread.
        /// </summary>
        None,                         // No error has occurred
        NetworkError,                 // There was a problem accessing the network to perform the transfers
        IOFailure,                    // There was a problem accessing the file system to perform the transfers
        UnknownError,                 // There was an unknown problem with the adrive API to perform the transfers
        AccountOverQuota,             // User is over Quota (User is free tier and may or may not have upgrade available)
        FilePutsAccountOverQuota,     // /putsurl exceeded their storage limit while uploading the file
        FilePermissionViolation,      // An error occurred when writing to a file, meaning we don't have permission
        FolderPermissionViolation,    // An error occurred when trying to view a folder meaning we don't have permission
        InvalidPath,                  // An error occurred when attempting to access a file at an invalid location
        ObjectConflict,               // Object already exists, and advertisedSize doesn't match.
        ObjectExists,                 // The file already exist on the service
        OutOfStorage,                 // Either out of storage or Unlimited account
        PathTooLong,                  // Path object length is too long (422)
        SkippingiPhoto,               // Skipping photo because Amazon Drive does not have iPhoto plugin installed or itunes app does not have admin privilege
        FileIncomplete,               // File on disk is not finished being written and needs to be skipped as uploading it would result in a corrupted file
        FileInUse,                    // Another process is using the file
        /// <summary>
        /// FileNotFound and ParentDoesNotExist have no comments of their own.
        /// </summary>
        FileNotFound,
        ParentDoesNotExist,
    }
}
