/*
 * Runs queued downloads with bounded concurrency and merges each item's progress values into one
 * stream of longs. Each item's transfer is retried after waiting for connectivity. Any error still
 * left becomes an error state on the item instead of ending the stream. Completion handlers log
 * each item and update the inherited TotalCompleted counter.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Amazon.Auth.Map;
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services.Storage.CDS;
using SolraBex.UXModels.Transfer.Items;
using SolraBex.Utility;
using Platform.Diagnostics;

namespace SolraBex.UXModels.Transfer
{
    public class DownloadQueueModel : TransferQueueModel
    {
        private static Logger _log = LogManager.GetLogger(typeof(TransferQueueModel));

        protected readonly CDSStorageService _storageService;

        /// <summary>
        /// MaxTransfers.Value is read once, when Transfer builds its pipeline, so a later change to
        /// the setting does not alter a pipeline already returned.
        /// </summary>
        protected override Configurable<int> MaxTransfers => Configurables.DownloadMaxTransfers;

        public DownloadQueueModel(CDSStorageService storageService, INetworkDetector detector)
            : base(detector)
        {
            // Stored for subclasses; Transfer itself does not use the storage service.
            _storageService = Require.IsNotNull(storageService, () => storageService);
        }

        public IObservable<long> Transfer(IObservable<TransferItem> enumerator)
        {
            // Merge subscribes to at most MaxTransfers.Value deferred items at a time; with a
            // limit of 2, a third item starts only after one of the first two ends.
            return enumerator.Select(transferItem => Observable.Defer(async () =>
            {
                // Transfer wont start until another subscribes (ToTask)
                await Task.Run(() => { });

                // Observable.Using disposes the item once its sequence completes, fails or is
                // unsubscribed. Retry(3) subscribes to item.Transfer at most three times in total,
                // so up to two retries follow the first failure.
                return Observable.Using(() => transferItem,
                    item => Observable.Do(
                         Observable.Catch(
                            item.Transfer(NetworkDetector).Do(nopParam => { }, nopException =>
                           {
                               // A failed attempt waits for the internet before Retry starts the
                               // next one; a failure of the wait fails the attempt instead.
                               NetworkDetector.WaitForInternetAvailabilityAsync().Wait();
                           }).Retry(3),
                            (Exception ex) =>
                            {
                                // Reached only after the last attempt fails: a WebException marks
                                // a network error, and any other exception an unknown one.
                                if (ex is WebException)
                                {
                                    item.ErrorState = TransferErrorState.NetworkError;
                                }
                                else
                                {
                                    item.ErrorState = TransferErrorState.UnknownError;
                                }
                                item.State = FileState.Error;
                                // The fallback emits the item's size and then completes, so one
                                // failed item neither stops Merge nor skips the completion
                                // handler; for example, a failed 500-byte file yields 500 and is
                                // then counted as completed with State Error.
                                return Observable.Return(item.Item.Size);
                            }),
                        nopParam => { },
                        (Exception ex) =>
                        {
                            // Reached only for an error that escapes Catch; such an item still
                            // counts toward TotalCompleted.
                            TotalCompleted++;
                            _log.Event(LogEvents.TransferQueueModelError, ex);
                        },
                        () =>
                        {
                            // Folder items are logged here but not counted.
                            if (item is FolderDownloadItem)
                            {
                                _log.Event(LogEvents.DownloadFolderQueueOnComplete, item.CloudDrivePath, item.State, item.ErrorState);
                                return;
                            }
                            else
                            {
                                _log.Event(LogEvents.DownloadQueueOnComplete, item.CloudDrivePath, item.State, item.ErrorState);
                            }

                            // Canceled and interrupted files are not counted, but files in the
                            // Error state are.
                            if (item.State != FileState.Canceled && item.State != FileState.Interrupted)
                            {
                                TotalCompleted++;
                            }
                        })
            );
            })).Merge(MaxTransfers.Value);
        }

        /// <summary>
        /// Message templates take the path, the state and the error state, in that order.
        /// </summary>
        private static class LogEvents
        {
            internal static LogEventTemplate TransferQueueModelError =
                new LogEventTemplate.Builder
                {
                    Name = "DownloadQueueModelError",
                    Level = Level.Error
                }.Build();

            internal static LogEventTemplate DownloadQueueOnComplete =
                new LogEventTemplate.Builder
                {
                    Name = "DownloadQueueOnComplete",
                    Message = "File: {0}, State: {1}, Error: {2}",
                    Level = Level.Trace
                }.Build();

            internal static LogEventTemplate DownloadFolderQueueOnComplete =
                new LogEventTemplate.Builder
                {
                    Name = "DownloadFolderQueueOnComplete",
                    Message = "Folder: {0}, State: {1}, Error: {2}",
                    Level = Level.Trace
                }.Build();
        }
    }
}
