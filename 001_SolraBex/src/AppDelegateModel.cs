/*
 * Lazily builds and caches the app's shared services, each on the first read of its property, and
 * then reuses that instance for the life of this model. Some services are resolved from
 * MapContainer's Autofac container and others are constructed here. Later properties pull in
 * earlier ones: CDSStorageService needs AuthenticatedClientProvider, which needs ClientProvider,
 * which needs NetworkDetector. The token source given to the constructor supplies the cancellation
 * token handed to the storage service. Dispose releases only the retry handler.
 */
using System;

using System.Threading;
using Autofac;
using Amazon.Auth.Map;
using Platform.Utility;
using Amazon.Auth.Map.Services;
using CloudDriveCore;
using SolraBex.Services;
using SolraBex.Services.Backoff;
using SolraBex.Services.Authentication.Panda;
using SolraBex.Services.Authentication;
using SolraBex.Services.Storage.CDS;
using SolraBex.Services.Storage;

namespace SolraBex
{
	public class AppDelegateModel : IDisposable
	{
		/// <summary>
		/// Held but not owned: only its Token is read, and only when CDSStorageService is first
		/// built.
		/// </summary>
		private CancellationTokenSource cancellationTokenSource;
		private INetworkDetector networkDetector;
		private PowerModeChangeEventListener powerModeChangeEventListener;
		private Amazon.Auth.Map.INetworkChangeEventSource networkChangeEventListener;
		private HttpClientProvider clientProvider;
		private PandaRetryHandler retryHandler;
		private IPandaService pandaService;
		private AuthenticatedClientProvider authenticatedClientProvider;
		private CDSAuthentication cdsAuthentication;
		private CDSStorageService cdsStorageService;

		public AppDelegateModel (CancellationTokenSource cancellationTokenSource)
		{
			this.cancellationTokenSource = cancellationTokenSource;
		}
        
		public void Dispose ()
		{
			// Nulling the field after disposing means a later read of RetryHandler builds a fresh
			// handler instead of returning the disposed one.
			if (retryHandler != null) {
				retryHandler.Dispose ();
				retryHandler = null;
			}
		}

		public INetworkDetector NetworkDetector {
			get {
				return networkDetector ?? (networkDetector = MapContainer.Instance.Container.Resolve<INetworkDetector> ());
			}
		}

		/// <summary>
		/// The sign-in library's event source, which the transfer view models take.
		/// </summary>
		public Amazon.Auth.Map.INetworkChangeEventSource NetworkChangeEventListener {
			get {
				return networkChangeEventListener ?? (networkChangeEventListener = MapContainer.Instance.Container.Resolve<Amazon.Auth.Map.INetworkChangeEventSource> ());
			}
		}

		public PowerModeChangeEventListener PowerModeChangeEventListener {
			get {
				return powerModeChangeEventListener ?? (powerModeChangeEventListener = new PowerModeChangeEventListener());
			}
		}

		public HttpClientProvider ClientProvider {
			get {
				return clientProvider ?? (clientProvider = new HttpClientProvider (NetworkDetector));
			}
		}

		public RetryHandler RetryHandler{
			get {
				return retryHandler ?? (retryHandler = new PandaRetryHandler(NetworkDetector));
			}
		}

		public IPandaService PandaService{
			get{
				return pandaService ?? (pandaService = MapContainer.Instance.Container.Resolve<IPandaService> ());
			}
		}

		public AuthenticatedClientProvider AuthenticatedClientProvider{
			get{
				// IPandaService is resolved from the container again here instead of through the
				// cached PandaService property, so whether both are the same instance depends on
				// how the container registers it.
				return authenticatedClientProvider ?? (authenticatedClientProvider = 
					new PandaAuthenticatedHttpClientProvider(ClientProvider, MapContainer.Instance.Container.Resolve<IPandaService>(), MapContainer.Instance.Container.Resolve<IAuthService>()));
			}
		}

		public CDSAuthentication CDSAuthentication{
			get{
				return cdsAuthentication ?? (cdsAuthentication = new CDSAuthentication ());
			}
		}

		public CDSStorageService CDSStorageService{
			get{
				return cdsStorageService ?? (cdsStorageService = new CDSStorageService (AuthenticatedClientProvider, cancellationTokenSource.Token, NetworkDetector));
			}
		}
	}
}
