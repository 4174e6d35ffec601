/*
 * Exposes two configurable string settings, an application id and a friendly name, through static
 * properties that return their current configured values.
 */
using System.Linq.Expressions;

using SolraBex.Configuration;

namespace SolraBex.Services.Authentication
{
    public class CDSAuthentication
    {
		internal static readonly Configurable<string> ApplicationIdDefault = new Configurable<string>(() => ApplicationIdDefault, "YOUR_APPLICATION_ID");

		internal static readonly Configurable<string> FriendlyNameDefault = new Configurable<string>(() => FriendlyNameDefault, "CloudDriveDesktop");

		public static string AppId { get { return ApplicationIdDefault.Value; } }

		public static string AppIdFriendlyName { get { return FriendlyNameDefault.Value; } }

	}
}
