/*
 * Distinguishes uploading from downloading transfers; None is the default value.
 */
namespace SolraBex.ViewModels.Transfer
{
    public enum TransferType
    {
        None,
        Uploading,
        Downloading
    }
}
