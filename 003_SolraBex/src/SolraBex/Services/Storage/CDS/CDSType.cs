/*
 * Classifies CDS nodes; None, as the first member, is the default for an unset value.
 */
namespace SolraBex.Services.Storage.CDS
{
    public enum CDSType
    {
        None,
        Root,
        Directory,
        File,
        Asset
    }
}
