/*
 * Declares plain data classes for the requests and responses of a CDS service. Each class exposes
 * public get/set properties, most backed by a private field, and has no logic of its own. Most
 * request classes derive from CDSStandardRequestParameters and most responses from
 * CDSStandardResponse, so they also carry whatever those bases define. Several subclasses declare
 * no members and differ only by type. Types nest: CDSDataItem holds a CDSContentProperties, which
 * holds document, image and video items, and the change response holds a list of CDSDataItem.
 */
namespace SolraBex.Services.CDS
{
	using System;
	using System.Xml.Serialization;
	using System.Collections.Generic;
	
	
	/// <summary>
	/// Content metadata nested inside CDSDataItem, written with auto-properties, so size and
	/// version read 0 and every reference member reads null when nothing assigns them.
	/// </summary>
	public class CDSContentProperties
	{

		public string contentType { get; set; }

		/// <summary>
		/// The document, image and video members are separate objects, and each stays null unless
		/// it is assigned.
		/// </summary>
		public CDSDocumentItem document { get; set; }

		public string extension { get; set; }

		public CDSImageItem image { get; set; }

		public string md5 { get; set; }

		public long size { get; set; }

		public long version { get; set; }

		public CDSVideoItem video { get; set; }
	}

	/// <summary>
	/// Describes one stored node. It keeps contentType, md5, size and version at top level as well
	/// as inside contentProperties. The two copies are separate storage, and nothing in this class
	/// copies one to the other.
	/// </summary>
	public class CDSDataItem
	{

		private List<string> assetsField;

		private CDSContentProperties contentPropertiesField;

		private string contentTypeField;

		private string createdByField;

		/// <summary>
		/// DateTime is a value type, so a date that is never set reads DateTime.MinValue rather
		/// than null. The same applies to modifiedDate.
		/// </summary>
		private System.DateTime createdDateField;

		private string descriptionField;

		private string eTagRequestField;

		private string eTagResponseField;

		/// <summary>
		/// exclusivelyTrashed and recursivelyTrashed are independent flags, and both are false
		/// until set.
		/// </summary>
		private bool exclusivelyTrashedField;

		private string fileExtensionField;

		private string idField;

		private bool isRootField;

		private bool isSharedField;

		private string kindField;

		/// <summary>
		/// labels, parents and assets are null, not empty lists, when unassigned, so iterate them
		/// only after a null check.
		/// </summary>
		private List<string> labelsField;

		private string localIdField;

		private string md5Field;

		private System.DateTime modifiedDateField;

		private string nameField;

		private List<string> parentsField;

		private bool privateField;

		/// <summary>
		/// Two-level map: each outer key leads to its own string-to-string dictionary. The standard
		/// Dictionary indexer throws KeyNotFoundException for a missing key at either level, so use
		/// TryGetValue when a key may be absent. secondaryProperties has the same shape.
		/// </summary>
		private Dictionary<string, Dictionary<string, string>> propertiesField;

		private bool recursivelyTrashedField;

		private bool restrictedField;

		private Dictionary<string, Dictionary<string, string>> secondaryPropertiesField;

		private long sizeField;

		private string statusField;

		private string tempLinkField;

		private long versionField;

		public List<string> assets
		{
			get
			{
				return this.assetsField;
			}
			set
			{
				this.assetsField = value;
			}
		}

		public CDSContentProperties contentProperties
		{
			get
			{
				return this.contentPropertiesField;
			}
			set
			{
				this.contentPropertiesField = value;
			}
		}

		public string contentType
		{
			get
			{
				return this.contentTypeField;
			}
			set
			{
				this.contentTypeField = value;
			}
		}

		public string createdBy
		{
			get
			{
				return this.createdByField;
			}
			set
			{
				this.createdByField = value;
			}
		}

		public System.DateTime createdDate
		{
			get
			{
				return this.createdDateField;
			}
			set
			{
				this.createdDateField = value;
			}
		}

		public string description
		{
			get
			{
				return this.descriptionField;
			}
			set
			{
				this.descriptionField = value;
			}
		}

		public string eTagRequest
		{
			get
			{
				return this.eTagRequestField;
			}
			set
			{
				this.eTagRequestField = value;
			}
		}

		public string eTagResponse
		{
			get
			{
				return this.eTagResponseField;
			}
			set
			{
				this.eTagResponseField = value;
			}
		}

		public bool exclusivelyTrashed
		{
			get
			{
				return this.exclusivelyTrashedField;
			}
			set
			{
				this.exclusivelyTrashedField = value;
			}
		}

		public string fileExtension
		{
			get
			{
				return this.fileExtensionField;
			}
			set
			{
				this.fileExtensionField = value;
			}
		}

		public string id
		{
			get
			{
				return this.idField;
			}
			set
			{
				this.idField = value;
			}
		}

		public bool isRoot
		{
			get
			{
				return this.isRootField;
			}
			set
			{
				this.isRootField = value;
			}
		}

		public bool isShared
		{
			get
			{
				return this.isSharedField;
			}
			set
			{
				this.isSharedField = value;
			}
		}

		public string kind
		{
			get
			{
				return this.kindField;
			}
			set
			{
				this.kindField = value;
			}
		}

		public List<string> labels
		{
			get
			{
				return this.labelsField;
			}
			set
			{
				this.labelsField = value;
			}
		}

		public string localId
		{
			get
			{
				return this.localIdField;
			}
			set
			{
				this.localIdField = value;
			}
		}

		public string md5
		{
			get
			{
				return this.md5Field;
			}
			set
			{
				this.md5Field = value;
			}
		}

		public System.DateTime modifiedDate
		{
			get
			{
				return this.modifiedDateField;
			}
			set
			{
				this.modifiedDateField = value;
			}
		}

		public string name
		{
			get
			{
				return this.nameField;
			}
			set
			{
				this.nameField = value;
			}
		}

		public List<string> parents
		{
			get
			{
				return this.parentsField;
			}
			set
			{
				this.parentsField = value;
			}
		}

		/// <summary>
		/// private is a C# keyword, so the property is named privateValue, and the attribute gives
		/// it the element name private under XmlSerializer.
		/// </summary>
		[System.Xml.Serialization.XmlElementAttribute("private")]
		public bool privateValue
		{
			get
			{
				return this.privateField;
			}
			set
			{
				this.privateField = value;
			}
		}

		public Dictionary<string, Dictionary<string, string>> properties
		{
			get
			{
				return this.propertiesField;
			}
			set
			{
				this.propertiesField = value;
			}
		}

		public bool recursivelyTrashed
		{
			get
			{
				return this.recursivelyTrashedField;
			}
			set
			{
				this.recursivelyTrashedField = value;
			}
		}

		public bool restricted
		{
			get
			{
				return this.restrictedField;
			}
			set
			{
				this.restrictedField = value;
			}
		}

		public Dictionary<string, Dictionary<string, string>> secondaryProperties
		{
			get
			{
				return this.secondaryPropertiesField;
			}
			set
			{
				this.secondaryPropertiesField = value;
			}
		}

		public long size
		{
			get
			{
				return this.sizeField;
			}
			set
			{
				this.sizeField = value;
			}
		}

		public string status
		{
			get
			{
				return this.statusField;
			}
			set
			{
				this.statusField = value;
			}
		}

		public string tempLink
		{
			get
			{
				return this.tempLinkField;
			}
			set
			{
				this.tempLinkField = value;
			}
		}

		public long version
		{
			get
			{
				return this.versionField;
			}
			set
			{
				this.versionField = value;
			}
		}
	}

	/// <summary>
	/// Holds one nodeId string in an auto-property, with no explicit backing field.
	/// </summary>
	public class Info
	{

		public string nodeId
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Document-specific metadata. The authors list is null rather than empty when it is not
	/// assigned.
	/// </summary>
	public class CDSDocumentItem
	{

		private List<string> authorsField;

		private string documentVersionField;

		private string titleField;

		public List<string> authors
		{
			get
			{
				return this.authorsField;
			}
			set
			{
				this.authorsField = value;
			}
		}

		public string documentVersion
		{
			get
			{
				return this.documentVersionField;
			}
			set
			{
				this.documentVersionField = value;
			}
		}

		public string title
		{
			get
			{
				return this.titleField;
			}
			set
			{
				this.titleField = value;
			}
		}
	}

	/// <summary>
	/// Adds an id, a download flag and two response-header-style strings to the shared request
	/// parameters. download is false unless set.
	/// </summary>
	public class CDSDownloadNodeContentRequest : CDSStandardRequestParameters
	{

		private bool downloadField;

		private string idField;
		
		private string response_content_dispositionField;
		
		private string response_content_typeField;

		public bool download
		{
			get
			{
				return this.downloadField;
			}
			set
			{
				this.downloadField = value;
			}
		}

		public string id
		{
			get
			{
				return this.idField;
			}
			set
			{
				this.idField = value;
			}
		}
		
		/// <summary>
		/// A hyphen is not legal in a C# identifier, so underscores replace the hyphens in the
		/// property name. The attribute maps the name back to the hyphenated form under
		/// XmlSerializer. response_content_type below works the same way.
		/// </summary>
		[System.Xml.Serialization.XmlElementAttribute("response-content-disposition")]
		public string response_content_disposition
		{
			get
			{
				return this.response_content_dispositionField;
			}
			set
			{
				this.response_content_dispositionField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute("response-content-type")]
		public string response_content_type
		{
			get
			{
				return this.response_content_typeField;
			}
			set
			{
				this.response_content_typeField = value;
			}
		}
	}

	/// <summary>
	/// Declares no members and carries only what CDSStandardRequestParameters defines, as do the
	/// other empty request subclasses in this file.
	/// </summary>
	public class CDSGetCampaignParameters : CDSStandardRequestParameters
	{
	}

	public class CDSGetAccountInfoRequestParameters : CDSStandardRequestParameters
	{
	}

	/// <summary>
	/// Adds status and termsOfUse strings to the shared response members. Both are null if never
	/// assigned.
	/// </summary>
	public class CDSGetAccountInfoResponse : CDSStandardResponse
	{

		private string statusField;

		private string termsOfUseField;

		public string status
		{
			get
			{
				return this.statusField;
			}
			set
			{
				this.statusField = value;
			}
		}

		public string termsOfUse
		{
			get
			{
				return this.termsOfUseField;
			}
			set
			{
				this.termsOfUseField = value;
			}
		}
	}

	public class CDSGetAvailableBenefitsRequestParameters : CDSStandardRequestParameters
	{
	}

	/// <summary>
	/// count and benefits are stored independently. Nothing here checks that count equals
	/// benefits.Count, and benefits is null until assigned.
	/// </summary>
	public class CDSGetAvailableBenefitsResponse : CDSStandardResponse
	{

		private List<CDSBenefitItem> benefitsField;

		private int countField;

		public List<CDSBenefitItem> benefits
		{
			get
			{
				return this.benefitsField;
			}
			set
			{
				this.benefitsField = value;
			}
		}

		public int count
		{
			get
			{
				return this.countField;
			}
			set
			{
				this.countField = value;
			}
		}
	}

	/// <summary>
	/// Also empty, like CDSGetCampaignParameters above. The two are distinct C# types, so an
	/// instance of one cannot be passed where the other is expected.
	/// </summary>
	public class CDSGetCampaignRequestParameters : CDSStandardRequestParameters
	{
	}

	/// <summary>
	/// limit defaults to 0 and includePurged to false when not set, and checkpoint stays null until
	/// assigned.
	/// </summary>
	public class CDSGetChangesRequestParameters : CDSStandardRequestParameters
	{

		private string checkpointField;

		private bool includePurgedField;

		private int limitField;

		public string checkpoint
		{
			get
			{
				return this.checkpointField;
			}
			set
			{
				this.checkpointField = value;
			}
		}

		public bool includePurged
		{
			get
			{
				return this.includePurgedField;
			}
			set
			{
				this.includePurgedField = value;
			}
		}

		public int limit
		{
			get
			{
				return this.limitField;
			}
			set
			{
				this.limitField = value;
			}
		}
	}

	/// <summary>
	/// Returns a checkpoint string of the same type as the request's checkpoint, the changed nodes
	/// as CDSDataItem objects, and a reset flag that is false unless set.
	/// </summary>
	public class CDSGetChangesResponse : CDSStandardResponse
	{

		private string checkpointField;

		private List<CDSDataItem> nodesField;

		private bool resetField;

		public string checkpoint
		{
			get
			{
				return this.checkpointField;
			}
			set
			{
				this.checkpointField = value;
			}
		}

		public List<CDSDataItem> nodes
		{
			get
			{
				return this.nodesField;
			}
			set
			{
				this.nodesField = value;
			}
		}

		public bool reset
		{
			get
			{
				return this.resetField;
			}
			set
			{
				this.resetField = value;
			}
		}
	}

	public class CDSGetEndpointRequestParameters : CDSStandardRequestParameters
	{
	}

	/// <summary>
	/// contentUrl, metadataUrl and retailUrl are System.Uri objects, not strings, and each is null
	/// until set. customerExists defaults to false.
	/// </summary>
	public class CDSGetEndpointResponse : CDSStandardResponse
	{

		private Uri contentUrlField;

		private string countryAtSignupField;

		private bool customerExistsField;

		private string marketplaceAtSignupField;

		private Uri metadataUrlField;

		private string regionField;

		public Uri contentUrl
		{
			get
			{
				return this.contentUrlField;
			}
			set
			{
				this.contentUrlField = value;
			}
		}

		public string countryAtSignup
		{
			get
			{
				return this.countryAtSignupField;
			}
			set
			{
				this.countryAtSignupField = value;
			}
		}

		public bool customerExists
		{
			get
			{
				return this.customerExistsField;
			}
			set
			{
				this.customerExistsField = value;
			}
		}

		public string marketplaceAtSignup
		{
			get
			{
				return this.marketplaceAtSignupField;
			}
			set
			{
				this.marketplaceAtSignupField = value;
			}
		}

		public Uri metadataUrl
		{
			get
			{
				return this.metadataUrlField;
			}
			set
			{
				this.metadataUrlField = value;
			}
		}

		public string region
		{
			get
			{
				return this.regionField;
			}
			set
			{
				this.regionField = value;
			}
		}

		/// <summary>
		/// An auto-property, unlike the explicitly backed members above. Callers see no difference
		/// between the two forms.
		/// </summary>
		public Uri retailUrl {
			get;
			set;
		}
	}

	/// <summary>
	/// Parameters for fetching one node. The fields list is null unless assigned, so code building
	/// the request must handle that case.
	/// </summary>
	public class CDSGetNodeRequestParameters : CDSStandardRequestParameters
	{

		private string assetField;

		private List<string> fieldsField;

		private string idField;

		private string tempLinkField;

		public string asset
		{
			get
			{
				return this.assetField;
			}
			set
			{
				this.assetField = value;
			}
		}

		public List<string> fields
		{
			get
			{
				return this.fieldsField;
			}
			set
			{
				this.fieldsField = value;
			}
		}

		public string id
		{
			get
			{
				return this.idField;
			}
			set
			{
				this.idField = value;
			}
		}

		public string tempLink
		{
			get
			{
				return this.tempLinkField;
			}
			set
			{
				this.tempLinkField = value;
			}
		}
	}

	/// <summary>
	/// Derives from CDSDataItem rather than CDSStandardResponse. A node response therefore has
	/// exactly the node's own members and none that the standard response base defines.
	/// </summary>
	public class CDSGetNodeResponse : CDSDataItem
	{
	}
	
	/// <summary>
	/// Derives from the request-parameter base, not from a response type, and adds id, key and
	/// owner strings.
	/// </summary>
	public class CDSGetPropertyRequestBody : CDSStandardRequestParameters
	{

		private string idField;

		private string keyField;

		private string ownerField;

		public string id
		{
			get
			{
				return this.idField;
			}
			set
			{
				this.idField = value;
			}
		}

		public string key
		{
			get
			{
				return this.keyField;
			}
			set
			{
				this.keyField = value;
			}
		}

		public string owner
		{
			get
			{
				return this.ownerField;
			}
			set
			{
				this.ownerField = value;
			}
		}
	}

	public class CDSGetPropertyRequestParameters : CDSStandardRequestParameters
	{
	}

	/// <summary>
	/// Returns one key and its value, both plain strings and both null if absent.
	/// </summary>
	public class CDSGetPropertyResponse : CDSStandardResponse
	{

		private string keyField;

		private string valueField;

		public string key
		{
			get
			{
				return this.keyField;
			}
			set
			{
				this.keyField = value;
			}
		}

		public string value
		{
			get
			{
				return this.valueField;
			}
			set
			{
				this.valueField = value;
			}
		}
	}

	public class CDSGetQuotaRequestParameters : CDSStandardRequestParameters
	{
	}

	/// <summary>
	/// available and quota are long byte-style counters that read 0 when absent. benefits reuses
	/// CDSBenefitItem, as CDSGetAvailableBenefitsResponse does.
	/// </summary>
	public class CDSGetQuotaResponse : CDSStandardResponse
	{

		private long availableField;

		private List<CDSBenefitItem> benefitsField;

		private System.DateTime lastCalculatedField;

		/// <summary>
		/// plans is a list of strings and is null rather than empty when unassigned.
		/// </summary>
		private List<string> plansField;

		private long quotaField;

		public long available
		{
			get
			{
				return this.availableField;
			}
			set
			{
				this.availableField = value;
			}
		}

		public List<CDSBenefitItem> benefits
		{
			get
			{
				return this.benefitsField;
			}
			set
			{
				this.benefitsField = value;
			}
		}

		public System.DateTime lastCalculated
		{
			get
			{
				return this.lastCalculatedField;
			}
			set
			{
				this.lastCalculatedField = value;
			}
		}

		public List<string> plans
		{
			get
			{
				return this.plansField;
			}
			set
			{
				this.plansField = value;
			}
		}

		public long quota
		{
			get
			{
				return this.quotaField;
			}
			set
			{
				this.quotaField = value;
			}
		}
	}

	/// <summary>
	/// Unlike most request classes here, it has no base type. It carries only the filters string
	/// and none of the shared request parameters.
	/// </summary>
	public class CDSGetRootNodeRequestParameters
	{

		private string filtersField;

		public string filters
		{
			get
			{
				return this.filtersField;
			}
			set
			{
				this.filtersField = value;
			}
		}
	}

	/// <summary>
	/// Adds nothing to CDSListNodesResponse, so a root-node response has exactly that type's
	/// members.
	/// </summary>
	public class CDSGetRootNodeResponse : CDSListNodesResponse
	{
	}

	public class CDSGetUsageRequestParameters : CDSStandardRequestParameters
	{
	}

	/// <summary>
	/// Splits usage into four CDSUsageByType slots: doc, other, photo and video. Each slot is null
	/// until set. lastCalculated is a DateTime, so it falls back to DateTime.MinValue instead of
	/// null.
	/// </summary>
	public class CDSGetUsageResponse : CDSStandardResponse
	{

		private CDSUsageByType docField;

		private System.DateTime lastCalculatedField;

		private CDSUsageByType otherField;

		private CDSUsageByType photoField;

		private CDSUsageByType videoField;

		public CDSUsageByType doc
		{
			get
			{
				return this.docField;
			}
			set
			{
				this.docField = value;
			}
		}

		public System.DateTime lastCalculated
		{
			get
			{
				return this.lastCalculatedField;
			}
			set
			{
				this.lastCalculatedField = value;
			}
		}

		public CDSUsageByType other
		{
			get
			{
				return this.otherField;
			}
			set
			{
				this.otherField = value;
			}
		}

		public CDSUsageByType photo
		{
			get
			{
				return this.photoField;
			}
			set
			{
				this.photoField = value;
			}
		}

		public CDSUsageByType video
		{
			get
			{
				return this.videoField;
			}
			set
			{
				this.videoField = value;
			}
		}
	}
}
