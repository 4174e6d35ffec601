using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SolraBex.Configuration.Items;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services;
using Platform.Diagnostics;

namespace SolraBex.Configuration.Sources
{
    /// <summary>
    /// Remote source over the configuration file at S3Configuration.LocalPath, in the form that
    /// ExportConfigurables writes: values by module, class and field, under ClientInfo.ModuleName
    /// and then FeatureName. While IsDownloadEnabled, the file is fetched from BaseAddress +
    /// RelativeUri every Interval, and a changed file replaces it and updates the settings.
    /// </summary>
    public class S3ConfigurationSource : ConfigurationSource, IDisposable
    {
        private static readonly Logger _log = LogManager.GetLogger(typeof(S3ConfigurationSource));

        private static class LogEvents
        {
            public static readonly LogEventTemplate Loaded = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "Loaded",
                Message = "Path={0}"
            }.Build();

            public static readonly LogEventTemplate LoadFailed = new LogEventTemplate.Builder
            {
                Level = Level.Warn,
                Name = "LoadFailed",
                Message = "Path={0}"
            }.Build();

            public static readonly LogEventTemplate DownloadFailed = new LogEventTemplate.Builder
            {
                Level = Level.Warn,
                Name = "DownloadFailed",
                Message = "RelativeUri={0}, StatusCode={1}"
            }.Build();
        }

        private readonly ClientProvider _transport;
        private readonly string[] _root;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private volatile JObject _config = new JObject();
        private Action _updateConfiguration;
        private int _refreshing;

        public S3ConfigurationSource(string name, ClientProvider transport)
            : base(name, ConfigurableOption.Remote)
        {
            _transport = Require.IsNotNull(transport, () => transport);

            // Read here once: reading them in GetValue would ask this source for them again.
            _root = new[] { ClientInfo.ModuleName.Value, ClientInfo.FeatureName.Value };

            InitTask = Task.Run(() => Load());
        }

        public override Action UpdateConfiguration
        {
            get
            {
                return _updateConfiguration;
            }
            set
            {
                // Set when the source is added: the refreshes start then, so that they read their
                // address and Interval from the sources added by then, this one included.
                _updateConfiguration = value;
                if (value != null && Interlocked.Exchange(ref _refreshing, 1) == 0)
                {
                    Task.Run(() => RefreshLoopAsync(_stop.Token));
                }
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
        }

        public override ConfigurationValue GetValue(IConfigurable item)
        {
            var module = new ModuleName(item.ValueNameSpace.GetTypeInfo().Assembly.GetName());
            JToken value = _config.Find(_root[0], _root[1], module.Name, item.ValueNameSpace.Name, item.ValueName);

            return value != null ? new ConfigurationValue(this, value) : null;
        }

        /// <summary>
        /// A missing or unreadable file leaves the source empty until the first download.
        /// </summary>
        private void Load()
        {
            string path = S3Configuration.LocalPath.ValueAsPath;
            try
            {
                if (File.Exists(path))
                {
                    _config = JObject.Parse(File.ReadAllText(path));
                    _log.Event(LogEvents.Loaded, path);
                }
            }
            catch (Exception e)
            {
                _log.Event(LogEvents.LoadFailed, e, path);
            }
        }

        private async Task RefreshLoopAsync(CancellationToken token)
        {
            // The first Interval is the file's own: once it is loaded, the manager takes its values in.
            await InitTask;
            UpdateConfiguration();

            while (!token.IsCancellationRequested)
            {
                await Task.Delay(S3Configuration.Interval.Value, token);

                if (S3Configuration.IsDownloadEnabled.Value)
                {
                    await RefreshAsync(token);
                }
            }
        }

        private async Task RefreshAsync(CancellationToken token)
        {
            string relativeUri = S3Configuration.RelativeUri.Value;
            try
            {
                using (var response = await _transport.GetHttpClient(S3Configuration.BaseAddress).GetAsync(relativeUri, token))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        _log.Event(LogEvents.DownloadFailed, relativeUri, response.StatusCode);
                        return;
                    }

                    string json = await response.Content.ReadAsStringAsync();
                    JObject config = JObject.Parse(json);

                    if (!JToken.DeepEquals(config, _config))
                    {
                        // The file is kept, so the next start has these values before its first
                        // download.
                        string path = S3Configuration.LocalPath.ValueAsPath;
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllText(path, json);

                        _config = config;
                        UpdateConfiguration?.Invoke();
                    }
                }
            }
            catch (Exception e) when (!token.IsCancellationRequested)
            {
                _log.Event(LogEvents.DownloadFailed, e, relativeUri, null);
            }
        }
    }
}
