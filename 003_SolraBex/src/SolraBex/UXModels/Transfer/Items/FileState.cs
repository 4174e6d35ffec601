/*
 * Lists per-file transfer states; None, the first member, is the default for an unset value.
 */
namespace SolraBex.UXModels.Transfer.Items
{
    public enum FileState
    {
        None,
        Canceled,
        Error,
        Skipped,
        Completed,
        Transferring,
        WaitingToTransfer,
        Conflict,
        Interrupted
    }
}
