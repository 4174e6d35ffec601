/*
 * Two answers an over-quota dialog can return to its caller.
 */
namespace SolraBex {
    public enum OverQuotaDialogResponse {
        ManageStorage,
        Ok
    }
}
