/*
 * Checks the logging front end by attaching a test subject as the sink, logging through a logger
 * taken from LogManager, and then reattaching the shared test bus with TestLog.Attach. Subject
 * calls its observers on the logging thread, so each event is already in the list when the next
 * line runs. Any test that attaches its own sink must reattach the bus afterwards, or later tests
 * lose their sink. GetLogger needs a sink to be attached first.
 */
namespace SolraBex.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Reactive.Subjects;
    using SolraBex.Diagnostics.Logging;
    using SolraBex.Diagnostics.Logging.Metrics;
    using Xunit;

    public enum TestCounter
    {
        Uploads,
        Failures
    }

    public class LoggingTests
    {
        private static readonly MetricTemplate UploadMetric = new MetricTemplate.Builder { Name = "Upload", Message = "done {0}", Level = Level.HealthMetric }.Build();

        [Fact]
        public void EventAndHealthMetricReachTheAttachedObserver()
        {
            var seen = new List<LogEvent>();
            var sink = new Subject<LogEvent>();
            sink.Subscribe(seen.Add);
            LogManager.Attach(sink);
            var logger = LogManager.GetLogger(typeof(LoggingTests));

            var template = new LogEventTemplate.Builder { Name = "Started", Message = "run {0}", Level = Level.Info }.Build();
            logger.Event(template, 7);
            logger.HealthMetric(UploadMetric, new Dictionary<TestCounter, object> { { TestCounter.Uploads, 3 } }, "x");
            // The bus is reattached before the asserts, so a failing assert cannot leave this
            // test's sink attached.
            TestLog.Attach();

            Assert.Equal(2, seen.Count);
            Assert.Contains("run 7", seen[0].ToString());
            Assert.Contains("INFO", seen[0].ToString());
            var metric = Assert.IsAssignableFrom<HealthMetric>(seen[1]);
            // The expected text keeps the message's {0} unformatted even though "x" is passed. It
            // starts with two six-digit fields and puts the counter as Uploads=3 before the type
            // name.
            Assert.Matches(@"^\d{6}:\d{6} CloudDrive: H CloudDriveMac:Upload:Uploads=3:LoggingTests - done \{0}$", metric.ToString());
        }

        [Fact]
        public void GetLoggerBeforeAttachThrows()
        {
            // Attaching null leaves no sink, which makes GetLogger throw. The finally block
            // reattaches the bus so other tests still have one.
            LogManager.Attach(null);
            try
            {
                Assert.Throws<InvalidOperationException>(() => LogManager.GetLogger(typeof(LoggingTests)));
            }
            finally
            {
                TestLog.Attach();
            }
        }

        [Fact]
        public void TemplateNeedsANameAndCountsEachReport()
        {
            Assert.Throws<ArgumentNullException>(() => new LogEventTemplate.Builder { Message = "m" }.Build());

            var template = new MetricTemplate.Builder { Name = "Counted" }.Build();
            var seen = new List<LogEvent>();
            var sink = new Subject<LogEvent>();
            sink.Subscribe(seen.Add);
            LogManager.Attach(sink);
            var logger = LogManager.GetLogger(typeof(LoggingTests));
            logger.BusinessMetric(template, new Dictionary<TestCounter, object> { { TestCounter.Failures, TestCounter.Uploads } });
            logger.GetHealthMetricFormatted(template, new Dictionary<TestCounter, object>());
            TestLog.Attach();

            // Count is 2 because both the logged business metric and the health metric that was
            // only formatted count as reports. Only the first of them reaches the sink.
            Assert.Equal(2, template.Count);
            Assert.Single(seen);
            Assert.IsAssignableFrom<BusinessMetric>(seen[0]);
            Assert.Equal("{\"Failures\":\"Uploads\"}", seen[0].ToString());
        }
    }
}
