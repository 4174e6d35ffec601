/*
 * Groups customer-facing transfer outcomes, splitting failures into correctable, uncorrectable and
 * unknown reasons.
 */
namespace SolraBex.ViewModels.Transfer
{
    public enum CustomerTransferHealthMetric
    {
        None,
        Success,
        Canceled,
        FailedForCorrectableReason,
        FailedForUncorrectableReason,
        FailedForUnknownReason
    }
}
