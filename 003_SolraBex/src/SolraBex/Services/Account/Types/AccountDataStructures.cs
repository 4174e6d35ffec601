/*
 * Defines the object shapes that Newtonsoft fills from the account service's JSON replies. Each
 * wrapper mirrors the reply's nesting: wrapper, then response, then result. The constructors
 * create the nested objects in advance, so a reply that leaves out a level still yields empty
 * objects instead of nulls. The endpoint result is a plain string dictionary that the caller reads
 * by key.
 */
using System.Collections.Generic;

namespace SolraBex.Services.Account.Types
{
	public class GADWrapper
	{
		public GADWrapper()
		{
			GetAccountDetailsResponse = new GetAccountDetailsResponse();
		}

		public GetAccountDetailsResponse GetAccountDetailsResponse { get; set; }
	}

	public class GEEWrapper
	{
		public GEEWrapper()
		{
			GetEndpointsExternalResponse = new GetEndpointsExternalResponse();
		}

		public GetEndpointsExternalResponse GetEndpointsExternalResponse { get; set; }
	}

	public class GetAccountDetailsResponse
	{
		public GetAccountDetailsResponse()
		{
			GetAccountDetailsResult = new GetAccountDetailsResult();
		}

		public GetAccountDetailsResult GetAccountDetailsResult { get; set; }

		/// <summary>
		/// This property is not created by the constructor, so it stays null when the reply has no
		/// metadata.
		/// </summary>
		public ResponseMetadata ResponseMetadata { get; set; }
	}

	public class GetAccountDetailsResult
	{
		public GetAccountDetailsResult()
		{
		}

		public string AccountStatusReason { get; set; }

		public long Capacity { get; set; }

		public long CreationDate { get; set; }

		public string CustomerId { get; set; }

		public long FreeSpace { get; set; }

		public long LastUpdatedDate { get; set; }

		public long ObjectCountAvailable { get; set; }

		public long ObjectCountCapacity { get; set; }

		public long ObjectCountOverage { get; set; }

		public long ObjectCountUsage { get; set; }

		public long Overage { get; set; }

		public string SharingStatus { get; set; }

		public string Status { get; set; }

		/// <summary>
		/// Each entry is a loose key/value map, so any fields inside are read by name rather than
		/// through typed properties.
		/// </summary>
		public Dictionary<string, string>[] StatusChangeList { get; set; }

		public Dictionary<string, string>[] StorageDetails { get; set; }

		public string SubscriptionId { get; set; }

		public string TermsOfUse { get; set; }

		public bool UnlimitedMusicFlag { get; set; }

		public long Usage { get; set; }
	}

	public class GetEndpointsExternalResponse
	{
		public GetEndpointsExternalResponse()
		{
			GetEndpointsExternalResult = new Dictionary<string, string>();
		}

		/// <summary>
		/// Keys are read by the caller, including the configured endpoint key and "customerExists".
		/// </summary>
		public Dictionary<string, string> GetEndpointsExternalResult { get; set; }

		public ResponseMetadata ResponseMetadata { get; set; }
	}

	public class ResponseMetadata
	{
		public ResponseMetadata()
		{
		}

		public string RequestId { get; set; }
	}
}
