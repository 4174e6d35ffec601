/*
 * Builds one process-wide Autofac container loaded only with MacModule, then opens a lifetime
 * scope on it for resolving services. MacModule first sets KeychainTokenProvider's static keychain
 * settings, then registers authentication, network, token, localization and logging services, each
 * as a single instance. The HttpClient it provides sends through
 * AmazonAuthLoggingHttpClientHandler, so every request it makes is logged.
 */
using System;
using System.Net.Http;

using Autofac;

using Amazon.Auth.Map;
using Amazon.Auth.Map.Mac;
using Amazon.Auth.Map.Services;
using Amazon.Auth.Map.Services.Panda;

using SolraBex.Services;
using SolraBex.Services.Authentication;
using SolraBex.Services.Authentication.Panda;
using SolraBex.Services.Backoff;

namespace CloudDriveCore {
	public class MapContainer {
		static private MapContainer _instance = null;

		static private object _instanceLock = new object ();

		private MapContainer() {
			var builder = new ContainerBuilder ();

			builder.RegisterModule<MacModule>();
			Container = builder.Build();

			Scope = Container.BeginLifetimeScope();
		}

		public ILifetimeScope Scope { get; private set; }
		public IContainer Container { get; private set; }
		static public MapContainer Instance { 
			get {
				// The lock keeps concurrent first callers from each building a container; the
				// first caller pays the build cost and later callers get the same instance.
				lock (_instanceLock) {
					if (_instance == null) {
						_instance = new MapContainer ();
					}
				}

				return _instance; 
			}
		}
	}

	public class MacModule : Module {

		public MacModule() {}

		static private Func<IComponentContext, HttpClient> GetHttpClient = (c) => {
			return new HttpClient(new AmazonAuthLoggingHttpClientHandler());
		};

		protected override void Load(ContainerBuilder builder)
		{
			var service = "com.amazon.clouddrive";
			var description = "SolraBex Login";

			// Load runs while the container is being built, so these static values are in place
			// before any KeychainTokenProvider can be resolved.
			KeychainTokenProvider.AccessGroup = service;
			KeychainTokenProvider.Account = service;
			KeychainTokenProvider.Service = service;
			KeychainTokenProvider.Description = description;

			builder.RegisterType<AuthPortalUrl>().As<IAuthPortalUrl>().SingleInstance();
			builder.RegisterType<ClientIdProvider>().As<IClientIdProvider>().SingleInstance();
			builder.RegisterType<DomainProvider>().As<IDomainProvider>().SingleInstance();
			builder.RegisterType<Amazon.Auth.Map.Environment>().As<IEnvironment>().SingleInstance();
			builder.RegisterType<FraudMetadata>().As<IFraudMetadata>().SingleInstance();
			builder.RegisterType<NetworkDetector>().As<INetworkDetector>().SingleInstance();
			// The project's own sign-in session stands for the library's, so the login window, the
			// CDS requests and the website cookies share one session.
			builder.RegisterType<PandaAuthenticationService>().As<IAuthService>().As<AuthenticationService>().SingleInstance();

			// One HttpPandaService object serves both IPandaService and PandaService requests,
			// because a single registration exposes both.
			builder.RegisterType<HttpPandaService>().As<IPandaService>().As<PandaService>().SingleInstance();
			builder.RegisterType<HttpClientProvider>().As<ClientProvider>().SingleInstance();
			builder.RegisterType<PandaRetryHandler>().As<RetryHandler>().SingleInstance();

			builder.RegisterType<CustomLocalization>().As<ILocalization>().SingleInstance();
			builder.RegisterType<CustomDomainProvider>().As<IDomainProvider>().SingleInstance();
			builder.RegisterType<KeychainTokenProvider>().As<ITokenProvider>().SingleInstance();
			builder.RegisterType<NetworkChangeEventSource>().As<INetworkChangeEventSource>().SingleInstance();
			builder.RegisterType<AccessTokenRefresher>().As<IAccessTokenRefresher>().SingleInstance();
			builder.RegisterType<RalneNorLogger>().As<ILogger>().SingleInstance();

			builder.Register(GetHttpClient).SingleInstance();

			builder.RegisterType<CloudDriveAuthPortalWindowFactory>().As<IAuthPortalWindow>().SingleInstance();
			builder.RegisterType<AppInfo>().As<IAppInfo>().SingleInstance();
		}
	}
}
