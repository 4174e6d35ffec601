using SolraBex.ViewModels.Transfer;

namespace SolraBex.UXModels.Transfer
{
    public static class TransferErrorStateUtility
    {
        /// <summary>
        /// Convert error state into categories.
        /// </summary>
        public static TransferErrorType GetTransferErrorType(this TransferErrorState transferErrorState)
        {
            // Network, IO and unknown failures count as retryable; every other state except
            // None falls through to non-retryable, so a newly added state is treated as
            // permanent by default.
            if (transferErrorState == TransferErrorState.NetworkError || transferErrorState == TransferErrorState.IOFailure ||
                transferErrorState == TransferErrorState.UnknownError)
            {
                return TransferErrorType.RetryableErrorType;
            }
            // None is checked after the retryable states, so its order against them does not
            // matter.
            if (transferErrorState == TransferErrorState.None)
            {
                return TransferErrorType.NoErrorType;
            }

            return TransferErrorType.NonRetryableErrorType;
        }
    }
}
