/*
 * Lists the post-node options: None, plus the two lowercase members deduplication and process.
 */
namespace SolraBex.Services.CDS
{
    public enum PostNodeEnum
    {
        None,
        deduplication,
        process
    }
}
