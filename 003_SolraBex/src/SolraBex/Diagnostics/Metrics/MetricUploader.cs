/*
 * Uploads log files as HTTP requests and deletes each one once the server accepts it. Every
 * UploadLogs call pushes a signal into a subject. The pipeline waits until signals stop for one
 * second, then calls Roll and pauses 100 ms. It then lists the files under LogFilesRoot whose
 * names match LogNameFormat and sends one request per file. Subclasses supply the base address,
 * logger, folder, name format, request construction and rolling. Only one subscription to the
 * pipeline exists at a time; it is tracked in _current and cleared when the pipeline errors or
 * completes.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services;
using PCLStorage;
using Platform;
using Platform.Diagnostics;

namespace SolraBex.Diagnostics.Metrics
{
    public abstract class MetricUploader
    {
        protected MetricUploader(ClientProvider transport)
        {
            _transport = Require.IsNotNull(transport, () => transport);
            // The pipeline below is only a description; nothing runs until UploadLogs subscribes
            // to it.
            _uploadOrders = new Subject<Unit>();

            // uploader is an observable that will emit a pair of response and file that was sent
            _uploader = _uploadOrders.Throttle(TimeSpan.FromSeconds(1), TaskPoolScheduler.Default)
                                     .Do(_ => Log.Event(LogEvents.Started))
                                     .Do(_ => Roll())
                                     .Delay(TimeSpan.FromMilliseconds(100))
                                     .SelectMany(_ => GetLogFileList())
                                     .Where(file => file != null)
                                     .SelectMany(UploadLogFile);
        }

        /// <summary>
        /// Will signal an upload of all log files. Will start if nothing in progress.
        /// </summary>
        public void UploadLogs()
        {
            // Only the caller that finds _current null subscribes, so concurrent calls never start
            // a second pipeline; the others just add a signal.
            if (Interlocked.CompareExchange(ref _current, _uploader, null) == null)
            {
                // The subscription handle is not kept, so the pipeline runs until it errors or
                // completes.
                _current.Subscribe
                (
                    async pair => {
                                      // The request's content holds the log file open; it and the
                                      // response are released before the file is deleted.
                                      pair.Response.RequestMessage?.Dispose();
                                      pair.Response.Dispose();
                                      // The status code is still readable after the response is
                                      // disposed. Failed uploads leave the file in place, so the
                                      // next run sends it again.
                                      if (pair.Response.IsSuccessStatusCode)
                                      {
                                          try
                                          {
                                              await pair.File.DeleteAsync();
                                              Log.Event(LogEvents.LogDeleted, pair.File.Name);
                                          }
                                          catch (Exception e)
                                          {
                                              Log.Event(LogEvents.LogDeleteFailed, e, pair.File.Name);
                                          }
                                      }
                                      else
                                      {
                                          Log.Event(LogEvents.UploadFailed, pair.Response.StatusCode);
                                      }
                                  },
                    e => {
                             Log.Event(LogEvents.UploaderError, e);
                             // Clearing _current lets the next UploadLogs call subscribe afresh,
                             // because an error ends this subscription for good.
                             _current = null;
                         },
                    () => {
                              Log.Event(LogEvents.Stopped);
                              _current = null;
                          }
                );
            }

            // The signal is pushed after subscribing, because a Subject drops values that arrive
            // while it has no observer.
            _uploadOrders.OnNext(Unit.Default);
        }

        /// <summary>
        /// Gets the log files.
        /// </summary>
        protected virtual IObservable<IFile> GetLogFileList()
        {
            // LogNameFormat's {0} becomes \d+, so a format of "metrics-{0}.log" matches
            // "metrics-17.log". IsMatch also accepts a match anywhere inside a longer name.
            string pattern = GetLogFileNamePattern();

            // A missing folder yields no files rather than an error; each matching file is emitted
            // and logged on its own.
            return (from rootConfigPath in Observable.Return(LogFilesRoot)
                    let root = rootConfigPath.ValueAsPath
                    from dir in FileSystem.Current.GetFolderFromPathAsync(root)
                    where dir != null
                    from files in dir.GetFilesAsync()
                    from file in files.ToObservable()
                    where System.Text.RegularExpressions.Regex.IsMatch(file.Name, pattern)
                    select file).Do(file => Log.Event(LogEvents.LogFound, file.Name));
        }

        /// <summary>
        /// Builds a regex for matching on log file names.
        /// </summary>
        private string GetLogFileNamePattern()
        {
            return string.Format(LogNameFormat.Value, @"\d+");
        }

        /// <summary>
        /// Takes the file and uploads it. Resulting in an observable pair of response and file.
        /// </summary>
        private IObservable<FileResponsePair> UploadLogFile(IFile file)
        {
            // If building the request throws, the error is logged and only that file is skipped,
            // and the pipeline keeps running.
            return from request in
                       Observable
                           .FromAsync(() => CreateRequestAsync(file))
                           .Catch
                           (
                               (Exception e) => {
                                   Log.Event(LogEvents.RequestCreationFailed, e);
                                   return Observable.Empty<HttpRequestMessage>();
                               }
                           )
                   from response in request != null ? _transport.GetHttpClient(BaseAddress).SendAsync(request) : null
                   select new FileResponsePair { File = file, Response = response };
        }

        // abstract members

        protected abstract Configurable<Uri> BaseAddress { get; }

        protected abstract Logger Log { get; }

        protected abstract ConfigurablePath LogFilesRoot { get; }

        protected abstract Configurable<string> LogNameFormat { get; }

        protected abstract Task<HttpRequestMessage> CreateRequestAsync(IFile logFile);

        /// <summary>
        /// Runs on a task pool thread each time the throttled signal fires, before the folder is
        /// listed.
        /// </summary>
        protected abstract void Roll();

        // helpers

        private static class LogEvents
        {
            /// <summary>
            /// Message placeholders are filled in order from the extra arguments passed to
            /// Log.Event.
            /// </summary>
            public static LogEventTemplate LogDeleted = new LogEventTemplate.Builder
            {
                Level = Level.Verbose,
                Name  = @"LogDeleted",
                Message = "Name={0}"
            }.Build();

            public static LogEventTemplate LogDeleteFailed = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name  = @"LogDeleteFailed",
                Message = "Name={0}"
            }.Build();

            public static LogEventTemplate LogFound = new LogEventTemplate.Builder
            {
                Level = Level.Verbose,
                Name = @"LogFound",
                Message = "Name={0}"
            }.Build();

            public static LogEventTemplate RequestCreationFailed = new LogEventTemplate.Builder
            {
                Level = Level.Warn,
                Name  = @"RequestCreationFailed"
            }.Build();

            public static LogEventTemplate Started = new LogEventTemplate.Builder
            {
                Level = Level.Verbose,
                Name  = @"Started",
            }.Build();

            public static LogEventTemplate Stopped = new LogEventTemplate.Builder
            {
                Level = Level.Verbose,
                Name  = @"Stopped",
            }.Build();

            public static LogEventTemplate UploaderError = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name  = @"UploaderError"
            }.Build();

            public static LogEventTemplate UploadFailed = new LogEventTemplate.Builder
            {
                Level = Level.Warn,
                Name  = @"UploadFailed",
                Message = "StatusCode={0}"
            }.Build();
        }

        // data members

        private readonly ClientProvider               _transport;
        private readonly IObservable<FileResponsePair> _uploader;
        private readonly ISubject<Unit>               _uploadOrders;

        /// <summary>
        /// Non-null exactly while a pipeline subscription is live; it is set by CompareExchange and
        /// cleared by the error and completion handlers.
        /// </summary>
        private IObservable<FileResponsePair> _current;

        /// <summary>
        /// Keeps the file alongside its response, so that the file can be deleted once the response
        /// succeeds.
        /// </summary>
        private class FileResponsePair
        {
            public IFile File { get; set; }

            public HttpResponseMessage Response { get; set; }
        }

    }
}
