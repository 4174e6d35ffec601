using System;
using Newtonsoft.Json.Linq;

namespace SolraBex.Configuration
{
	/// <summary>
	/// Options of a configurable item
	/// </summary> 
	[Flags]
	public enum ConfigurableOption
	{
		/// <summary>
		/// Flag values are powers of two so options can be combined with bitwise OR.
		/// </summary>
		None			= 0x00,

		TestOnly		= 0x01, // only writable in test harness
		RemoteOnly		= 0x02, // only configurable from remote config file 
		UserOnly		= 0x04, // only configurable from user preferences
		ProtectedOnly	= 0x08, // store to a secured/local setting on user computer
		Use64BitHttpHandler	= 0x10, // the app's HTTP connections use the 64-bit handler

		/// <summary>
		/// Every composite includes TestOnly, so the test harness can write any of these items.
		/// </summary>
		Remote			= TestOnly | RemoteOnly,
		User			= TestOnly | UserOnly,
		ProtectedUser	= UserOnly | ProtectedOnly | TestOnly
	}
}
