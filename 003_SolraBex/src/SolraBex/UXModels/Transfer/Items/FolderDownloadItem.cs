/*
 * Does all its work when Transfer is called rather than on subscription: it marks the item
 * Canceled, or creates the local folder and marks it Completed, or logs, marks Error and raises a
 * TransferError. Every path returns an empty observable, so a subscriber sees completion with no
 * byte counts, and errors in creating the folder do not propagate.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using System.Threading;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services.Storage.CDS;
using SolraBex.Utility;
using SolraBex.ViewModels.Transfer;
using Amazon.Auth.Map;

namespace SolraBex.UXModels.Transfer.Items
{
    /// <summary>
    /// A cloud folder of a download: creates the folder under the destination, so empty folders
    /// come down as well. It reports no bytes.
    /// </summary>
    public class FolderDownloadItem : TransferItem
    {
        private static Logger _log = LogManager.GetLogger(typeof(FolderDownloadItem));

        public FolderDownloadItem(CDSNode node, string destinationPath, string path, CancellationToken? transferCancellationTokenNullable)
            : base(new QueueFolder(path), string.Empty, destinationPath, path, transferCancellationTokenNullable)
        {
        }

        public override IObservable<long> Transfer(INetworkDetector networkDetector)
        {
            // Stored before the cancellation check, so it is set even for a cancelled item.
            NetworkDetector = networkDetector;

            if (ItemCancellationToken.IsCancellationRequested)
            {
                State = FileState.Canceled;
                return Observable.Empty<long>();
            }

            try
            {
                // Directory.CreateDirectory would also build missing parents, so this check makes
                // a vanished destination an InvalidPath error instead of recreating it.
                if (!FileSystemUtility.DirectoryExists(LocalParentDirectory))
                {
                    throw new BadFolderException(LocalPath);
                }

                // A folder that already exists is left as is and still counts as Completed.
                Directory.CreateDirectory(LocalPath);
                _log.Event(LogEvents.FolderCreateCompleted, LocalPath);
                State = FileState.Completed;
            }
            catch (Exception ex)
            {
                // Reported as FileDownloadItem.CreateFolder reports its folders.
                _log.Event(LogEvents.FolderCreateFailed, ex, LocalPath);
                State = FileState.Error;
                // Permission failures, a missing parent and anything else map to three distinct
                // error states for the view model.
                TransferViewModel.OnTransferErrorOccurred(new TransferError(
                    ex is UnauthorizedAccessException ? TransferErrorState.FolderPermissionViolation
                    : ex is BadFolderException ? TransferErrorState.InvalidPath
                    : TransferErrorState.UnknownError, LocalPath, TransferType.Downloading));
            }

            return Observable.Empty<long>();
        }

        private static class LogEvents
        {
            public static LogEventTemplate FolderCreateCompleted = new LogEventTemplate.Builder
            {
                Name = "FolderCreateCompleted",
                Message = "{0}",
                Level = Level.Info
            }.Build();

            public static LogEventTemplate FolderCreateFailed = new LogEventTemplate.Builder
            {
                Name = "FolderCreateFailed",
                Message = "{0}",
                Level = Level.Error
            }.Build();
        }
    }
}
