using Newtonsoft.Json.Linq;

namespace SolraBex.Configuration
{
	/// <summary>
	/// Configuration target for setting configuration values to configurertion providers
	/// </summary>
	public interface ConfigurationTarget
	{
		/// <summary>
		/// Stores all values that the configuration provider understands and sets them into a
		/// given configuration target.
		/// </summary>
		/// <param name="item">Configurable item</param>
		/// <param name="value">Value to store</param>
		void SetValue( IConfigurable item, JToken value);
	}
}
