/*
 * Lists conflict choices for uploads; None is the default, with Rename and Overwrite as the
 * alternatives.
 */
namespace SolraBex.Services.Storage
{
    public enum ConflictResolution
    {
        None,
        Rename,
        Overwrite
    }
}
