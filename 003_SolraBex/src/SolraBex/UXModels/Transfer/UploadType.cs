/*
 * Distinguishes directory uploads from file uploads; None is the default value.
 */
namespace SolraBex.UXModels.Transfer
{
    public enum UploadType
    {
        None,
        Directory,
        File
    }
}
