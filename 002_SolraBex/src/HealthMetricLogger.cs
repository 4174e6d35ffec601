/*
 * Sends auto-update health metrics as UTF-8 JSON through a DETMetricUploader built from the
 * container's INetworkDetector. LogStatusHealthMetric reports a single HTTP status code without
 * waiting for the upload. LogHealthMetric only increments an in-memory counter. UploadHealthMetric
 * sends a whole counter dictionary and reports whether the upload succeeded. Both senders format
 * the payload with GetHealthMetricFormatted and fill the configured log-name format with
 * Timestamp.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using Autofac;
using System.Collections.Generic;
using CloudDriveCore;
using SolraBex.MetricsConstants.AutoUpgradeMetrics;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Diagnostics.Logging.Metrics;
using System.Linq;
namespace SolraBex
{
    public static class HealthMetricLogger
    {
        public static void LogStatusHealthMetric(HttpStatusCode code)
        {
            Dictionary<string,object> counters = new Dictionary<string, object>();
            // The key is the numeric status code as text, so HttpStatusCode.NotFound gives the
            // single counter "404" = 1.
            counters[((int)code).ToString()] = 1;

            var metric = new MetricTemplate.Builder()
            {
                Level = Diagnostics.Logging.Level.Info,
                Name = "AutoUpdateDownloadStatus"
            }.Build();
            var networkDetector = MapContainer.Instance.Container.Resolve<Amazon.Auth.Map.INetworkDetector>();
            var uploader = new DETMetricUploader(new SolraBex.Services.HttpClientProvider(networkDetector), networkDetector);
            var jsonToSend = GetHealthMetricFormatted(metric, counters);
            var logName = string.Format(Configuration.Items.HealthMetricsConfiguration.LogName.Value, Timestamp());
            var request = uploader.GetRequestMessage(GetBytes(jsonToSend), logName);

            // The upload is started but not awaited, and the empty continuation discards its
            // outcome, so the caller never learns whether it succeeded.
            uploader.UploadRequestMessage(request, logName).
                ContinueWith(result => {});
        }


        public static void LogHealthMetric(Dictionary<AutoUpgradeCounters,object> counters, AutoUpgradeCounters counterToLog)
        {
            // counterToLog must already hold a boxed int, as the view model's constructor seeds
            // it; a missing key or a non-int value throws here.
            int counterValue = (int)counters[counterToLog];
            counterValue++;
            counters[counterToLog] = counterValue;
        }

        public static async Task<bool> UploadHealthMetric(Dictionary<AutoUpgradeCounters, object> counters) {
            var metric = new MetricTemplate.Builder() {
                Level = Diagnostics.Logging.Level.Info,
                Name = "AutoUpdate"
            }.Build();
            var networkDetector = MapContainer.Instance.Container.Resolve<Amazon.Auth.Map.INetworkDetector>();
            var uploader = new DETMetricUploader(new SolraBex.Services.HttpClientProvider(networkDetector), networkDetector);
            var jsonToSend = GetHealthMetricFormatted<AutoUpgradeCounters>(metric, counters);
            var logName = string.Format(Configuration.Items.HealthMetricsConfiguration.LogName.Value, Timestamp());
            var request = uploader.GetRequestMessage(GetBytes(jsonToSend), logName);

            var response = await uploader.UploadRequestMessage(request, logName);
            // A null response counts as failure, the same as a non-success status.
            return (response == null ? false : response.IsSuccessStatusCode);
        }

        public static string GetHealthMetricFormatted<T>(MetricTemplate metricTemplate, IDictionary<T,object> counters, params object[] parameters)
        {
            // The template's count goes up on every formatting call, before the metric is built.
            metricTemplate.IncrementCount();
            // Keeps the last dot-separated part of the type name, so "SolraBex.UpdateDownloaderVM"
            // becomes "UpdateDownloaderVM".
            string className = typeof(UpdateDownloaderVM).ToString().Split('.').Last();
            var metric = new HealthMetric<T>(metricTemplate, className, counters, parameters);
            return metric.ToString();
        }
        private static byte[] GetBytes(string str)
        {
            return Encoding.UTF8.GetBytes(str);
        }

        private static string Timestamp()
        {
            // Whole seconds elapsed since DateTimeOffset.MinValue, truncated toward zero and
            // written as a decimal string.
            return ((long)(DateTimeOffset.UtcNow - DateTimeOffset.MinValue).TotalSeconds).ToString();
        }
    }
}
