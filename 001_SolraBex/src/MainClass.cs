using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections.Generic;
using Platform;
using ReactiveUI;
using MonoMac.AppKit;
using SolraBex.Configuration;
using SolraBex.Configuration.Items;
using SolraBex.EventBus;
using SolraBex.Diagnostics;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Backends;

namespace SolraBex
{
    [ConfigurableOptions(ConfigurableOption.Use64BitHttpHandler)]
    class MainClass
    {
        static Logger _log;

        /// <summary>
        /// The main entry point 
        /// </summary>
        /// <param name="args">The command-line arguments.</param>
        static void Main(string[] args)
        {
	        // Globals come before the handlers because WriteCrashFiles calls _log.Event with no
	        // null check.
	        InitializeGlobals();
	        InitializeExceptionHandlers();

			// Wire up the business metric context right before starting the main loop so that any
			// static metric code from the main loop (or any misconfigured code that was prematurely executed)
			// that rely on the context will work.
			BusinessMetrics.Context = new ApplicationContext();

	        // Init must come before Main. Main runs the AppKit loop and does not return while the
	        // app is running.
	        NSApplication.Init();
	        NSApplication.Main(args);
        }

		/// <remarks>
		/// Handling these exceptions is a **MAJOR** violation of the CLR exception handling guidelines. Normally we *NEVER* want
		/// to handle these exception types (and the runtime can't guarantee program stability).  However, we handle these
		/// here in an effort to gather more information on any potential crashes.  We don't really know where these exceptions
		/// are happening... so we are utilizing it as a kind of "catch-all".
		/// 
		/// Once we have build up a fairly confident list of the locations at which these exceptions are occurring, we can reasonably assume
		/// that these types of exceptions are in fact occurring at locations in our code that are isolated enough from the rest of our code
		/// that they can be caught at those specific locations and handled in a manner that is stable.
		/// </remarks>
		static void OnGlobalUnhandledException(object sender, UnhandledExceptionEventArgs args) {
			Exception currentException = (Exception) args.ExceptionObject;
			// ExceptionObject is cast without a check, so a non-Exception throw makes this handler
			// throw too.
			WriteCrashFiles (currentException, "Unhandled Global Exception", CrashMetricCounters.UnhandledGlobalException);
		}

		static void OnGlobalUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs args) {
			AggregateException exceptions = args.Exception;
			// The AggregateException is passed whole. WriteExceptionFiles flattens it and writes
			// each inner exception.
			WriteCrashFiles (exceptions, "Unobserved Task Exception", CrashMetricCounters.UnobservedTaskException);
		}

		static void OnRxAppUnhandledException(Exception e) {
			WriteCrashFiles(e, "RxApp Exception", CrashMetricCounters.RxAppException);
		}

		static void InitializeExceptionHandlers() {
			TaskScheduler.UnobservedTaskException += OnGlobalUnobservedTaskException;
			AppDomain.CurrentDomain.UnhandledException += OnGlobalUnhandledException;
			// Replacing the handler stops ReactiveUI's default behaviour for unhandled observable
			// errors and routes them to the crash path.
			RxApp.DefaultExceptionHandler = Observer.Create<Exception> (OnRxAppUnhandledException);
		}

		static void InitializeGlobals() {
			// The log directory must exist before FileLogger starts writing into it.
			Directory.CreateDirectory (Platform.Environment.LogPath);
			LogManager.Attach (EventStream.Observer);
			StartLogging ();
			// These settings apply only to HTTP connections opened after this point, so they are
			// set before the main loop.
			System.Net.ServicePointManager.Expect100Continue = false;
			System.Net.ServicePointManager.UseNagleAlgorithm = false;
		}

		static void StartLogging() {
			ConsoleLogger.Start (EventStream.Instance);
			FileLogger.Start (EventStream.Instance);
			HealthMetricLogger.Start (EventStream.Instance, EventStream.Observer);
			BusinessMetricLogger.Start (EventStream.Instance, EventStream.Observer);

			// The logger is created only after the backends are started, so its events reach all
			// four sinks.
			_log = LogManager.GetLogger (typeof(MainClass));
		}

		static string BuildFailFastMessage(string title, IEnumerable<Exception> exceptions) {
			string newLines = System.Environment.NewLine + System.Environment.NewLine;
			var builder = new StringBuilder();
			builder.Append (title);
			builder.AppendLine (newLines);
			IEnumerable<string> exceptionStrings = exceptions.Select(ex => ex.ToString());
			// Exceptions are separated by a line holding "!---!", with a blank line on each side.
			// One exception gives no separator.
			builder.AppendLine (String.Join (newLines + "!---!" + newLines, exceptionStrings));
			builder.AppendLine (newLines);
			return builder.ToString ();
		}

		static void WriteCrashFiles(Exception e, string title, CrashMetricCounters crashType) {
			_log.Event (LogEvents.Crash, e);
			CrashReporter.LogHealthMetric (crashType);
			WriteExceptionFiles (e, title);

			// Completing the observer ends the event stream, so any logging after this point is
			// not delivered to the sinks started in StartLogging.
			EventStream.Observer.OnCompleted ();

			// The process is ended here; FailFast runs only when getting or killing the process
			// throws.
			try {
				var process = Process.GetCurrentProcess();
				process.Kill();
			} catch {
				System.Environment.FailFast("Crashing.", e);
			}
		}

		public static void WriteExceptionFiles(Exception e, string title) {
			if (e == null) {
				return;
			}
			// A null exception returns early without writing anything, but a null title is
			// replaced.
			title = title ?? "Title Not Set";

			var exceptions = new List<Exception> ();

			// Flatten out nested AggregateExceptions
			AggregateException aggException = e as AggregateException;
			if (aggException != null) {
				// Flatten replaces e, so a nested single-exception aggregate reports the inner
				// exception's type, HResult, source and target site in the crash data, not
				// AggregateException's.
				e = aggException = aggException.Flatten ();
				if (aggException.InnerExceptions.Count == 1) {
					e = aggException.InnerExceptions.Single ();
					exceptions.Add (e);
				} else {
					exceptions.AddRange (aggException.InnerExceptions);
				}
			} else {
				exceptions.Add (e);
			}

			// Log every collected exception
			if (_log != null) {
				exceptions.ForEach (currentExc => _log.Event (LogEvents.UnhandledException, currentExc));
			}

			try {
				string combinedException = BuildFailFastMessage (title, exceptions);

				// Write crash files
				string logDir = Platform.Environment.CrashLogPath;
				// If the directory can't be created, nothing is written, including the marker
				// file.
				try {
					if (!Directory.Exists (logDir)) {
						Directory.CreateDirectory (logDir);
					}
				} catch (Exception) {
					// Unable to write crash files, so give up
					return;
				}
				// The name has millisecond precision, so crashes in the same second keep files of
				// their own.
				string filename = logDir + "/appcrash_" + DateTime.UtcNow.ToString ("yyyy-MM-dd_HH.mm.ss.fff") + ".dmp";
				using (var crashData = new StreamWriter(filename + ".crashdata")) {
					// Each .Value may throw. That throw goes to the outer catch, which leaves the
					// crash-data file part-written and skips the marker file.
					string instanceId = ClientInfo.ProcessIdentifier.Value;
					// version, client instance guid, client version, timestamp, exception type, HResult, source, TargetSite, all exceptions
					crashData.WriteLine (2);
					crashData.WriteLine (instanceId);
					crashData.WriteLine (ClientInfo.Version.Value);
					crashData.WriteLine (DateTimeOffset.UtcNow.ToString ("s", System.Globalization.CultureInfo.InvariantCulture));
					crashData.WriteLine (e.GetType ());
					crashData.WriteLine (e.HResult.ToString ("X"));
					crashData.WriteLine (e.Source);
					crashData.WriteLine (e.TargetSite);
					crashData.WriteLine (combinedException);
				}
				// The marker file is created only after the crash data is fully written. If any
				// step above throws, no marker exists.
				File.Create (AppDelegate.CrashOccuredFile.ValueAsPath).Dispose ();
			}
			catch (Exception fs) {
				// _log may still be null here if the crash happened before StartLogging, and then
				// this line throws out of the handler.
				_log.Event (LogEvents.UnhandledException, fs);
			}
		}

		/// <summary>
		/// The templates are built once in the static constructor, before first use.
		/// </summary>
		static class LogEvents {
			public static LogEventTemplate UnhandledException;
			public static LogEventTemplate Crash;

			static LogEvents() {
				UnhandledException = new LogEventTemplate.Builder() 
					{
						Level = Level.Error,
						Name = "UnhandledException"
					}.Build ();
				Crash = new LogEventTemplate.Builder() 
					{
						Level = Level.Error,
						Name = "Crash"
					}.Build ();
			}
		}

		class ApplicationContext : BusinessMetricContext {

			public ApplicationContext() {
				// Platform is the runtime's PlatformID name, not a product name.
				this.DevicePlatform = System.Environment.OSVersion.Platform.ToString();
				this.DeviceVersion = System.Environment.OSVersion.Version.ToString();
			}

			public String ClientId { get { return ClientInfo.DeviceType.Value; } }
			public String ClientTag { get { return "locale=" + LocaleConfiguration.Language; } }  	// ex: "clientTag"
			public String ClientVersion { get { return ClientInfo.Version.Value; } }	// ex: "sample-device-2.0"
			public String DeviceModel { get { return ClientInfo.AgentName.Value; } }	// ex: "Native Application"
			public String DevicePlatform { get; private set; }		// ex: "linux", "mac"
			public String DeviceSerialNumber { get { return ClientInfo.SerialNumber.Value; } }


			// If the developer supports operating system specific versioning, they can add that here,
			// otherwise just use the default client version
			public String DeviceVersion { get; private set; }		// ex: "2.0.1-RC4"
		}


    }
}
