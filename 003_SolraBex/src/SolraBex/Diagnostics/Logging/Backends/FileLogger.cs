/*
 * Writes every message on the bus to rolling text files. The folder, name pattern, per-file size
 * limit and file count come from the configurable fields below. Start makes sure the directory
 * exists and opens it through PCLStorage. It then builds a rolling writer with no command stream,
 * so this log cannot be rolled on request. Each message's text is written and flushed on a new
 * thread. When the bus completes, the writer is flushed and then disposed.
 */
using System;
using System.IO;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

using SolraBex.Configuration;

using PCLStorage;

using Platform;

namespace SolraBex.Diagnostics.Logging.Backends
{

    [ConfigurableOptions(ConfigurableOption.TestOnly)]
    public static class FileLogger
    {
        public static readonly ConfigurablePath LogDir = new ConfigurablePath(() => LogDir, Platform.Environment.LogPath);
        /// <summary>
        /// The pattern keeps a {0} format slot that the writer fills.
        /// </summary>
        public static readonly Configurable<string> LogName = new Configurable<string>(() => LogName, "SolraBex.{0}.log");
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<long> MaxLogFileBytes = new Configurable<long>(() => MaxLogFileBytes, 5242880L);
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<int> MaxLogFiles = new Configurable<int>(() => MaxLogFiles, 5);

        public static void Start(IObservable<object> bus)
        {
            // GetFolderFromPathAsync only looks up a folder, so the directory is created first.
            if (!Directory.Exists(LogDir.ValueAsPath))
            {
                Directory.CreateDirectory(LogDir.ValueAsPath);
            }

            var cf = FileSystem.Current.GetFolderFromPathAsync(LogDir.ValueAsPath);
            var writer = new RollingFileWriter.Builder
                             {
                                 LogDir = cf.Result,
                                 FileNamePattern = LogName,
                                 MaxPerFileBytes = MaxLogFileBytes,
                                 MaxFileCount = MaxLogFiles
                             }.Build();

            // There is no type filter here, so every object on the bus is logged.
            bus.ObserveOn(NewThreadScheduler.Default)
               .Subscribe(ev =>
                          {
                              // ToString runs outside the try, so an exception it throws is not
                              // swallowed below.
                              var evstring = ev.ToString();
                              try
                              {
                                  writer.WriteLine(evstring);
                                  writer.Flush();
                              }
                              catch (Exception)
                              {
                                  ; //eat it
                              }
                          },
                          () =>
                              {
                                  // When the bus completes, the writer is flushed and then
                                  // disposed.
                                  if (writer != null)
                                  {
                                      writer.FlushAsync().ContinueWith(_ => writer.Dispose());
                                  }
                              });
        }
    }
}
