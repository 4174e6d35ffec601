/*
 * Entry point. Main wires logging and the remote configuration source, and only then starts the
 * AppKit run loop. The class also declares handlers for unhandled exceptions from managed code,
 * unobserved tasks, ReactiveUI pipelines and native Objective-C, along with a wrapper that exposes
 * a native exception as a .NET Exception.
 */
using System;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Autofac;
using CloudDriveCore;
using MonoMac.AppKit;
using MonoMac.Foundation;
using ReactiveUI;
using SolraBex.Configuration;
using SolraBex.Configuration.Sources;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services;

namespace SolraBex
{
	internal class MainClass
	{
		/// <summary>
		/// P/Invoke into Foundation to register a C callback for Objective-C exceptions that
		/// nothing catches.
		/// </summary>
		[System.Runtime.InteropServices.DllImport ("/System/Library/Frameworks/Foundation.framework/Foundation", EntryPoint = "NSSetUncaughtExceptionHandler")]
		static extern void NSSetUncaughtExceptionHandler (IntPtr handler);

		/// <summary>
		/// Kept in a static field so the delegate stays reachable, and is not garbage collected,
		/// while native code holds its function pointer.
		/// </summary>
		static Action<IntPtr> _nativeHandler;

		private static void Main (string[] args)
		{
			// Globals must be ready before NSApplication.Main, which runs the event loop and does
			// not return until the app exits.
			InitializeGlobals ();

			NSApplication.Init ();
			NSApplication.Main (args);
		}

		/// <summary>
		/// Rebuilds the managed NSException from the native handle and wraps it so .NET code can
		/// treat it as an ordinary Exception.
		/// </summary>
		static void OnNativeUncaughtException (IntPtr handle)
		{
			var nsException = new NSException (handle);
			var exception = new NativeException (nsException);
		}

		private static void OnGlobalUnhandledException (object sender, UnhandledExceptionEventArgs args)
		{
			var exception = (Exception)args.ExceptionObject;
		}

		private static void OnGlobalUnobservedTaskException (object sender, UnobservedTaskExceptionEventArgs args)
		{
			var exception = args.Exception;
		}

		static void OnRxAppUnhandledException (Exception e)
		{
		}

		private static void InitializeExceptionHandlers ()
		{
			TaskScheduler.UnobservedTaskException += OnGlobalUnobservedTaskException;
			AppDomain.CurrentDomain.UnhandledException += OnGlobalUnhandledException;
			// RxApp.DefaultExceptionHandler receives errors from ReactiveUI pipelines that have no
			// error handler of their own.
			RxApp.DefaultExceptionHandler = Observer.Create<Exception> (OnRxAppUnhandledException);

			_nativeHandler = OnNativeUncaughtException;
			NSSetUncaughtExceptionHandler (Marshal.GetFunctionPointerForDelegate (_nativeHandler));
		}

		public static void InitializeGlobals ()
		{
			//Hookup the Logging System       
			LogManager.Attach (EventBus.EventStream.Observer);

			// Settings come from the remote configuration file, so a run can point the update and
			// metrics addresses elsewhere.
			ConfigurableManager.Initialize ();
			// The network detector comes from the shared container and is passed to the HTTP
			// client provider used by the S3 configuration source.
			var networkDetector = MapContainer.Instance.Container.Resolve<Amazon.Auth.Map.INetworkDetector> ();
			ConfigurableManager.AddSource (new S3ConfigurationSource ("S3ConfigurationSource", new HttpClientProvider (networkDetector)));
		}
		                                               
		/// <summary>
		/// Maps the native exception onto Exception: Message is its reason, StackTrace is its
		/// call-stack symbols joined by newlines, and Source is its name, with the setter ignored.
		/// </summary>
		class NativeException : Exception
		{
			NSException _native;

			public NativeException (NSException exc)
			{
				_native = exc;
			}

			public override string Message {
				get { return _native.Reason; }
			}

			public override string StackTrace {
				get {
					return String.Join (Environment.NewLine, _native.CallStackSymbols);
				}
			}

			public override string Source {
				get { return _native.Name; }
				set { }
			}
		}
	}
}
