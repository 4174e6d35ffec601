/*
 * Declares an enum whose only member is Frozen.
 */
namespace SolraBex.ViewModels.Transfer
{
    public enum FrozenProgressCounters
    {
        Frozen
    }
}
