using System;
using Newtonsoft.Json.Linq;

namespace SolraBex.Configuration
{
    /// <summary>
    /// Captures the metadata associated with configurable value
    /// </summary> 
    public interface IConfigurable
	{
		/// <summary>
		/// Gets the data store key
		/// </summary> 
		string DataStoreKey { get; }

		/// <summary>
		/// Gets the key
		/// </summary>
		string Key { get; }

		/// <summary>
		/// Gets the type of the value.
		/// </summary>
		Type ValueNameSpace { get; }

		/// <summary>
		/// Gets the name of the value
		/// </summary>
		string ValueName { get; }

		/// <summary>
		/// Gets the options.
		/// </summary>
		ConfigurableOption Options { get; }

		/// <summary>
		/// Gets the usage.
		/// </summary>
		string[] Usage { get; }

		/// <summary>
		/// Gets the value as a JSON object
		/// </summary>
		JToken JsonValue { get; }

		/// <summary>
		/// Gets the value as an object
		/// </summary>
		object ObjectValue { get; }
    }
}
