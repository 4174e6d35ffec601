// Stand-in for the sign-in library's application-side interfaces and default providers (Amazon.Auth.Map).
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Amazon.Auth.Map
{
    public interface IAppInfo
    {
        string Name { get; }
        string HttpUserAgentName { get; }
        string Version { get; }
        string DeviceTypeId { get; }
        string DeviceSerialId { get; }
    }

    /// <summary>
    /// Shows the sign-in portal; the result is the access token the portal returned.
    /// </summary>
    public interface IAuthPortalWindow
    {
        Task<string> ShowAuthPortal();
    }

    public interface ILocalization
    {
        string Culture { get; }
        string Region { get; }
    }

    public interface ILogger
    {
        void WriteLog(string log, Exception ex = null);
        void WritePmetMetric(string counterName, long counterValue);
    }

    public interface IDomainProvider
    {
        string GetDomain();
        string GetMarketplaceId();
    }

    /// <summary>
    /// The US store, for an application that does not register its own provider.
    /// </summary>
    public class DomainProvider : IDomainProvider
    {
        public string GetDomain()
        {
            return "amazon.com";
        }

        public string GetMarketplaceId()
        {
            return "ATVPDKIKX0DER";
        }
    }

    public interface IAuthPortalUrl
    {
        string FullUrl { get; }
    }

    /// <summary>
    /// The sign-in page on the store's domain, asking for an access token in the returned URL.
    /// </summary>
    public class AuthPortalUrl : IAuthPortalUrl
    {
        readonly IDomainProvider _domainProvider;

        public AuthPortalUrl(IDomainProvider domainProvider)
        {
            _domainProvider = domainProvider;
        }

        public string FullUrl
        {
            get { return new UriBuilder("https", "www." + _domainProvider.GetDomain()) { Path = "signin", Query = "openid.oa2.response_type=token" }.Uri.AbsoluteUri; }
        }
    }

    public interface IFraudMetadata
    {
        Cookie GetCookie();
    }

    /// <summary>
    /// A cookie for the store's domain that describes the application and device to the portal.
    /// </summary>
    public class FraudMetadata : IFraudMetadata
    {
        readonly IAppInfo _appInfo;
        readonly IDomainProvider _domainProvider;

        public FraudMetadata(IAppInfo appInfo, IDomainProvider domainProvider)
        {
            _appInfo = appInfo;
            _domainProvider = domainProvider;
        }

        public Cookie GetCookie()
        {
            var metadata = string.Format("{0}|{1}|{2}|{3}|{4}", _appInfo.Name, _appInfo.Version, _appInfo.DeviceTypeId, _appInfo.DeviceSerialId, System.Environment.OSVersion);
            return new Cookie("fraud_metadata", Convert.ToBase64String(Encoding.UTF8.GetBytes(metadata)), "/", "." + _domainProvider.GetDomain());
        }
    }

    /// <summary>
    /// Registered by the application; nothing asks it for a value.
    /// </summary>
    public interface IClientIdProvider
    {
    }

    public class ClientIdProvider : IClientIdProvider
    {
    }

    /// <summary>
    /// Registered by the application; nothing asks it for a value.
    /// </summary>
    public interface IEnvironment
    {
    }

    public class Environment : IEnvironment
    {
    }

    /// <summary>
    /// Registered by the application; nothing asks it for a token.
    /// </summary>
    public interface ITokenProvider
    {
    }
}

namespace Amazon.Auth.Map.Mac
{
    /// <summary>
    /// Names the keychain item that holds the library's tokens; the application sets these before
    /// registering it.
    /// </summary>
    public class KeychainTokenProvider : ITokenProvider
    {
        public static string AccessGroup { get; set; }
        public static string Account { get; set; }
        public static string Service { get; set; }
        public static string Description { get; set; }
    }
}
