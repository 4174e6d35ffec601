/*
 * Enumerates three reasons for cancelling uploads and downloads.
 */
namespace SolraBex {
    public enum CancelUploadDownloadsMsgTypes {
        Closing,
        SignOut,
        UserCanceled
    }
}
