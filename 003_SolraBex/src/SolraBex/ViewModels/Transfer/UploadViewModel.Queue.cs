namespace SolraBex.ViewModels.Transfer
{
    using System;
    using System.Collections.Generic;
    using System.Reactive;
    using System.Reactive.Concurrency;
    using System.Reactive.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using SolraBex.Diagnostics.Logging;
    using SolraBex.Diagnostics.Logging.Metrics;
    using SolraBex.UXModels.Transfer;
    using SolraBex.UXModels.Transfer.Items;

    public partial class UploadViewModel
    {
        static readonly MetricTemplate UploadRetriesMetric = new MetricTemplate.Builder
        {
            Level = Level.Info,
            Name = "UploadRetries"
        }.Build();

        Task _uploadTask;

        /// <summary>
        /// Uploads the queued files until the queue is done, while enumeration may still add more.
        /// A pause leaves the unfinished files queued for the next StartUploadTask; the run that
        /// ends the queue, or a cancel, completes the transfer.
        /// </summary>
        void StartUploadTask()
        {
            var token = _linkedTokenSource.Token;
            var transferToken = TransferCancellationToken;
            var previousTask = _uploadTask;

            _uploadTask = Task.Run(async () =>
            {
                // A paused run still winding down keeps its files; they are taken again only after it.
                if (previousTask != null)
                {
                    await previousTask;
                }

                try
                {
                    await UploadQueue.Transfer(QueuedUploads(token).ToObservable(NewThreadScheduler.Default)
                                                   .Select(upload => Observable.FromAsync(() => UploadFileAsync(upload, token, transferToken))))
                                     .DefaultIfEmpty();
                }
                catch (Exception ex)
                {
                    OnTransferError(LogEvents.UploadQueueError, ex);
                    return;
                }

                // Paused, or a new transfer has started since: nothing to complete here.
                if ((token.IsCancellationRequested && !transferToken.IsCancellationRequested) || transferToken != TransferCancellationToken)
                {
                    return;
                }

                OnTransferComplete<UploadsMetricCounters>("Uploads",
                    transferToken.IsCancellationRequested ? LogEvents.UploadQueueCanceled : LogEvents.UploadQueueCompleted,
                    UploadsMetricCounters.SuccessfulUploads, _log);
            });
        }

        /// <summary>
        /// Each queued file once, in queue order, waiting for more while the file system is enumerated.
        /// </summary>
        IEnumerable<QueueFileUpload> QueuedUploads(CancellationToken token)
        {
            var lastId = 0;
            while (!token.IsCancellationRequested)
            {
                var enumerating = UploadQueue.EnumeratingFileSystem;
                var upload = UploadQueue.GetNextUpload(lastId);
                if (upload != null)
                {
                    lastId = upload.Id;
                    yield return upload;
                }
                else if (!enumerating)
                {
                    yield break;
                }
                else
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Uploads one file, again after a retryable error until UploadMaxTransferAttempts. The
        /// row ends Completed, with its Error if it failed; a paused or cancelled file is backed
        /// out and stays queued.
        /// </summary>
        async Task UploadFileAsync(QueueFileUpload upload, CancellationToken token, CancellationToken transferToken)
        {
            while (true)
            {
                upload.Attempts++;
                UploadQueue.Update(upload);

                long sent = 0;
                bool allowed;
                FileState state;
                TransferErrorState error;
                using (var item = new FileUploadItem(upload, _storageService, token))
                {
                    allowed = CanUploadTransferItem(item);
                    try
                    {
                        // A file the quota gate refuses counts as done, as failed uploads do.
                        await (allowed ? item.Transfer(_networkDetector) : Observable.Return(upload.Size))
                            .Do(bytes =>
                            {
                                sent += bytes;
                                OnTransferNext(Interlocked.Add(ref _totalBytesUploaded, bytes));
                            })
                            .DefaultIfEmpty();
                    }
                    catch (Exception ex)
                    {
                        _log.Event(LogEvents.FileError, ex, upload.SourcePath);
                        item.ErrorState = TransferErrorState.IOFailure;
                    }

                    _log.Event(LogEvents.UploadQueueOnComplete, upload.SourcePath, item.State, item.ErrorState);
                    state = item.State;
                    error = item.ErrorState != TransferErrorState.None ? item.ErrorState
                          : state == FileState.Interrupted ? TransferErrorState.NetworkError
                          : TransferErrorState.UnknownError;
                }

                var finished = state == FileState.Completed || state == FileState.Skipped;
                if (!finished && (token.IsCancellationRequested || state == FileState.Canceled))
                {
                    BackoutUploadProgress(sent);
                    return;
                }

                if (!finished && error.GetTransferErrorType() == TransferErrorType.RetryableErrorType)
                {
                    var retry = upload.Attempts < Configurables.UploadMaxTransferAttempts.Value;
                    _log.HealthMetric(UploadRetriesMetric, new Dictionary<UploadRetriesHealthMetric, object>
                    {
                        {retry ? UploadRetriesHealthMetric.Retried : UploadRetriesHealthMetric.MaxRetriesExceeded, 1}
                    });
                    if (retry)
                    {
                        BackoutUploadProgress(sent);
                        continue;
                    }
                }

                upload.Error = finished ? TransferErrorState.None : error;
                upload.Completed = true;
                UploadQueue.Update(upload);
                if (allowed)
                {
                    ++TransferQueue.TotalCompleted;
                }

                if (!finished)
                {
                    OnTransferErrorOccurred(new TransferError(error, upload.SourcePath, TransferType.Uploading));
                }

                return;
            }
        }
    }
}
