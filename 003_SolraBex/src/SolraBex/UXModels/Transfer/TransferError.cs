/*
 * A transfer failure record stored through sqlite-net and keyed by the path the failed transfer
 * was meant to complete at. It can be built from raw values, or from a transfer item whose
 * concrete class sets the direction and whose own error state is used unless one is passed in.
 */
using SolraBex.ViewModels.Transfer;
using SolraBex.UXModels.Transfer.Items;
using SQLite;

namespace SolraBex.UXModels.Transfer
{
    public class TransferError
    {
        [PrimaryKey]
        public string ErrorPath { get; set; }

        public string ClassName { get; set; }

        public TransferErrorState ErrorState { get; set; }

        public TransferType Type { get; set; }

        public TransferError(TransferErrorState errorState, string errorPath, TransferType type)
        {
            Type = type;
            ErrorState = errorState;
            ErrorPath = errorPath;
        }

        public TransferError(TransferItem errorItem, TransferErrorState? errorState = null)
        {
            ClassName = errorItem.GetType().Name;
            // An item that is neither a download nor an upload leaves Type at its default value.
            if (errorItem is FileDownloadItem) Type = TransferType.Downloading;
            else if (errorItem is FileUploadItem) Type = TransferType.Uploading;

            ErrorState = errorState.HasValue ? errorState.Value : errorItem.ErrorState;
            ErrorPath = errorItem.CompletionPath;
        }

        /// <summary>
        /// Required for sqlite-net.
        /// </summary>
        [System.Obsolete("Do not use this constructor.", true)]
        public TransferError()
        {
        }
    }
}
