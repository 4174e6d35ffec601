/*
 * Classifies transfer errors with the explicit values zero, one and two; NoErrorType is zero and
 * thus the default.
 */
namespace SolraBex.UXModels.Transfer
{
    public enum TransferErrorType
    {
        NoErrorType = 0x00,
        RetryableErrorType = 0x01,
        NonRetryableErrorType = 0x02
    }
}
