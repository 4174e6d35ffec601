using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using Platform;
using SolraBex.Services.Storage.CDS;
using SolraBex.Configuration;
using Newtonsoft.Json;


namespace SolraBex.Services.CDS
{
    public static class CDSConfiguration
    {
        // Header ~ Values
        public const string AccessTokenHeaderName = "x-amz-access-token";
        /// <summary>
        /// The header names are the exact strings sent with each request. The access-token header
        /// carries the bearer credential.
        /// </summary>
        public const string AppIdHeaderName = "x-amz-clouddrive-appid";

        // URI ~ Format Codes
        public const string CDS_child = "{child}"; // format code for {child}
        /// <summary>
        /// These tokens appear literally inside the format strings below, so renaming one means
        /// changing every format that contains it.
        /// </summary>
        public const string CDS_ID = "{id}"; // format code for {id}
        public const string CDS_key = "{key}"; // format code for {key}
        public const string CDS_owner = "{owner}"; // format code for {owner}
        public const string CDS_parent = "{parent}"; // format code for {parent}

        // CDS ~ URI Formats
        public const string CDSRelativeUriAddRemoveChildFormat = "nodes/{parent}/children/{child}";
        public const string CDSRelativeUriChildrenFormat = "nodes/{id}/children";
        public const string CDSRelativeUriContentFormat = "nodes/{id}/content";
        public const string CDSRelativeUriNodesFormat = "nodes/{id}";
        /// <summary>
        /// Properties are scoped by {owner}. The single-property form adds {key} after it.
        /// </summary>
        public const string CDSRelativeUriPropertiesFormat = "nodes/{id}/properties/{owner}";
        public const string CDSRelativeUriPropertyFormat = "nodes/{id}/properties/{owner}/{key}";
        public const string CDSRelativeUriRestoreFormat = "trash/{id}/restore";
        public const string CDSRelativeUriTrashFormat = "trash/{id}";

        // URI Configuration Settings
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<Uri> CDSExternalBaseUri = new Configurable<Uri>(() => CDSExternalBaseUri, new Uri("https://www.amazon.com/drive/v1/"));
        /// <summary>
        /// Each Configurable passes a lambda to its own field along with a default value, and the
        /// attribute marks the value as remotely overridable.
        /// </summary>
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<Uri> CDSGetCampaignDetails = new Configurable<Uri>(() => CDSGetCampaignDetails, new Uri("account/splash", UriKind.Relative));
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<Uri> CDSRelativeUriAccountInfo = new Configurable<Uri>(() => CDSRelativeUriAccountInfo, new Uri("account/info", UriKind.Relative));
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<Uri> CDSRelativeUriBenefits = new Configurable<Uri>(() => CDSRelativeUriBenefits, new Uri("account/benefits", UriKind.Relative));
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<Uri> CDSRelativeUriBulkPurge = new Configurable<Uri>(() => CDSRelativeUriBulkPurge, new Uri("bulk/nodes/purge", UriKind.Relative));
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<Uri> CDSRelativeUriChanges = new Configurable<Uri>(() => CDSRelativeUriChanges, new Uri("changes", UriKind.Relative));
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<Uri> CDSRelativeUriEndpoint = new Configurable<Uri>(() => CDSRelativeUriEndpoint, new Uri("account/endpoint", UriKind.Relative));
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<Uri> CDSRelativeUriNodes = new Configurable<Uri>(() => CDSRelativeUriNodes, new Uri("nodes", UriKind.Relative));
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<Uri> CDSRelativeUriQuota = new Configurable<Uri>(() => CDSRelativeUriQuota, new Uri("account/quota", UriKind.Relative));
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<Uri> CDSRelativeUriSetupAccount = new Configurable<Uri>(() => CDSRelativeUriSetupAccount, new Uri("account", UriKind.Relative));
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<Uri> CDSRelativeUriTrash = new Configurable<Uri>(() => CDSRelativeUriTrash, new Uri("trash", UriKind.Relative));
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<Uri> CDSRelativeUriUsage = new Configurable<Uri>(() => CDSRelativeUriUsage, new Uri("account/usage", UriKind.Relative));

        // A page of changes that takes longer is cancelled
        public static readonly TimeSpan Timeout = TimeSpan.Parse("0:05:00");
    }
    /// <summary>
    /// generic response wrapper holding status and content
    /// </summary>
    public class CDSResponse<T>
    {
        /// <summary>
        /// The RequestStatus check runs first for every overload, because the other constructors
        /// chain here. HttpStatusCode.Unused marks a response that has no HTTP status code
        /// recorded.
        /// </summary>
        public CDSResponse(RequestStatus requestStatus)
        {
            Platform.Diagnostics.Require.IsNotNull(requestStatus, () => requestStatus);
            Status = requestStatus;
            OriginalResponseStatusCode = HttpStatusCode.Unused;
        }

        /// <summary>
        /// This chains to the status-only constructor, so requestStatus is validated before content
        /// is checked. The status code passed in then replaces the Unused default.
        /// </summary>
        public CDSResponse(RequestStatus requestStatus, T content, HttpStatusCode statusCode)
            : this(requestStatus)
        {
            Platform.Diagnostics.Assume.IsNotNull(content, "content");
            Content = content;
            OriginalResponseStatusCode = statusCode;
        }

        /// <summary>
        /// The message is dereferenced in the chained call to read StatusCode, so a null message
        /// throws before the body runs. The raw message is kept so callers can still read headers
        /// after parsing.
        /// </summary>
        public CDSResponse(RequestStatus requestStatus, T content, System.Net.Http.HttpResponseMessage message)
            : this(requestStatus, content, message.StatusCode)
        {
            HttpResponseMessage = message;
        }

        /// <summary>
        /// Every setter is private, so a response cannot change after construction. Content stays
        /// at default(T) when only the status-only constructor was used.
        /// </summary>
        public T Content { get; private set; }
        public HttpStatusCode OriginalResponseStatusCode { get; private set; }
        public System.Net.Http.HttpResponseMessage HttpResponseMessage { get; private set; }
        public RequestStatus Status { get; private set; }
    }

    /// <summary>
    /// used in response parsing
    /// </summary>
    public class CDSListNodesResponse : CDSStandardListResponse
    {
    }
    //Base for list responses
    public class CDSStandardListResponse : CDSStandardResponse
    {
        /// <summary>
        /// Lowercase member names mirror the JSON keys as they appear on the wire, so renaming a
        /// member changes what gets serialized.
        /// </summary>
        public long count { get; set; }
        /// <summary>
        /// Pass this value back as startToken to fetch the next page. The page size is the count of
        /// this response.
        /// </summary>
        public string nextToken { get; set; }
        public List<CDSDataItem> data { get; set; }
    }
    public class CDSStandardResponse
    {
    }

    public class CDSListNodesRequestParameters : CDSStandardListRequestParameters
    {
        /// <summary>
        /// List Children inherits these fields unchanged.
        /// </summary>
        public string asset { get; set; }
        public string tempLink { get; set; }
    }

    public class CDSImageItem : CDSStandardImage
    {
        public string aperture { get; set; }
        public string colorSpace { get; set; }
        /// <summary>
        /// These fields are not nullable, so a missing value deserializes as DateTime.MinValue
        /// rather than null.
        /// </summary>
        public DateTime dateTime { get; set; }
        public DateTime dateTimeDigitized { get; set; }
        public DateTime dateTimeOriginal { get; set; }
        public string exposureMode { get; set; }
        public string exposureProgram { get; set; }
        public string exposureTime { get; set; }
        public string flash { get; set; }
        public string focalLength { get; set; }
        public string gpsTimeStamp { get; set; }
        public string iso { get; set; }
        public string meteringMode { get; set; }
        public string orientation { get; set; }
        public string resolutionUnit { get; set; }
        /// <summary>
        /// When the field is missing, this is 0, which cannot be told apart from a reported zero.
        /// </summary>
        public int resolutionx { get; set; }
        public int resolutiony { get; set; }
        public string sensingMethod { get; set; }
        public string sharpness { get; set; }
        public string software { get; set; }
        public string whiteBalance { get; set; }
    }

    //List Children is similiar to List nodes
    public class CDSListChildrenResponse : CDSStandardListResponse
    {
    }
    //List Children uses same request parameter as List Nodes
    public class CDSListChildrenRequestParameters : CDSListNodesRequestParameters
    {
    }

    public class CDSListPropertiesResponse : CDSStandardResponse
    {
        /// <summary>
        /// Unlike list responses, properties are returned as a flat key/value map with an int
        /// count.
        /// </summary>
        public int count { get; set; }
        public Dictionary<string, string> data { get; set; }
    }

    //List Properties request parameters same as Standard Request Parameters
    public class CDSListPropertiesRequestParameters : CDSStandardRequestParameters
    {
    }

    //List Trash Parameters and resposne same as standard request and respective list responses

    public class CDSListTrashResponse : CDSStandardListResponse { }
    public class CDSListTrashRequestParameters : CDSStandardListRequestParameters { }

    //CDS Node Request Parameters
    public class CDSPostNodeRequestParameters : CDSStandardRequestParameters
    {
        public string localId { get; set; }
        /// <summary>
        /// This is nullable so an unset value stays separate from any PostNodeEnum member.
        /// </summary>
        public System.Nullable<PostNodeEnum> suppress { get; set; }
    }

    //CDS Node Response, base response as well
    public class CDSPostNodeResponse : CDSDataItem
    {
        /// <summary>
        /// These error fields sit alongside the node data, so one type carries either a created
        /// node or an error body.
        /// </summary>
        public Info info { get; set; }
        public string message { get; set; }
        public string logref { get; set; }
        public string code { get; set; }
    }

    //same as Post Node Response
    public class CDSPutNodeResponse : CDSPostNodeResponse { }

    //Put node requests... 
    public class CDSPutNodeRequestBody : CDSDataItem
    {

    }
    public class CDSPutNodeRequestParameters : CDSStandardRequestParameters
    {
    }


    //Purge response and its request
    public class CDSPurgeNodeRequestParameters : CDSStandardRequestParameters
    {
        public string id { get; set; }
        /// <summary>
        /// When not set, this is false, so the request does not recurse.
        /// </summary>
        public bool recurse { get; set; }
    }
    public class CDSPurgeNodeResponse : CDSStandardResponse
    {
    }

    //Purge property response and its request
    public class CDSPurgePropertyRequestParameters : CDSStandardRequestParameters
    {
    }
    public class CDSPurgePropertyResponse : CDSStandardResponse
    {
    }

    //Remove Child responses and request
    public class CDSRemoveChildRequestParameters : CDSStandardRequestParameters
    {
    }
    public class CDSRemoveChildResponse : CDSDataItem
    {
    }
    //Restore response and request
    public class CDSRestoreRequestParameters : CDSStandardRequestParameters
    {
        public string id { get; set; }
    }
    public class CDSRestoreResponse : CDSDataItem
    {
    }

    //setup account request and respones
    public class CDSSetupAccountRequestBody : CDSSetupAccountRequestParameters
    {
        /// <summary>
        /// The body inherits all the standard parameters and adds termsOfUse.
        /// </summary>
        public string termsOfUse { get; set; }
    }
    public class CDSSetupAccountRequestParameters : CDSStandardRequestParameters
    {
    }
    public class CDSSetupAccountResponse : CDSStandardResponse
    {
    }

    //image
    public class CDSStandardImage
    {
        public int height { get; set; }
        public string location { get; set; }
        public string make { get; set; }
        public string model { get; set; }
        public int width { get; set; }
    }

    //Standard List request
    public class CDSStandardListRequestParameters : CDSStandardRequestParameters
    {
        public string fields { get; set; } // String  Limits the fields returned. All available fields: kind, id, name, createdDate, modifiedDate, parents, status (default: all fields).
        public string filters { get; set; }//: String Filter based on filtering operators. For more information on how to use this parameter, see Filtering Operators (Internal). You can use this parameter to filter the response based on any of its fields, such as name, created date, modified date, and even file information.
        /// <summary>
        /// A zero here is the unset default as well as a possible value, so callers must set it
        /// explicitly. For example, a limit of 200 with an offset of 400 skips the first 400 items.
        /// </summary>
        public long limit { get; set; } // : Long  Maximum number of items to return per request.
        public long offset { get; set; } // : Long  Offset from the beginning to ignore.
        public string sort { get; set; } // : String  Sorts by createdDate or modifiedDate. Use [ASC or DESC] to set the order. The ASC order is the default. Example: CreatedDate DESC or ModifiedDate.
        public string startToken { get; set; } // : String  Token (string) returned with the response. Append this to the end of the query to get the next page of listed data.
    }

    public class CDSStandardRequestParameters
    {
        //all parameters are getters/setters
        public string applicationId {get; set;} //// String  (Required) The ID matching the caller account allowlist.
        public string customerId { get; set; } //: String  (Required) The ID matching the caller account customer. For example, A1234567890.
        public string eTag { get; set; } // String  The specific version being requested. The value should match the occurrence being requested.
    }

    public class CDSTrashRequestParameters : CDSStandardRequestParameters
    {
        public string id { get; set; }
        /// <summary>
        /// This is the same pair of id and recurse as the purge parameters, and it also defaults to
        /// false.
        /// </summary>
        public bool recurse { get; set; }
    }
    public class CDSTrashResponse : CDSDataItem
    {
    }

    //user update Node Parameters and respneonse
    public class CDSUpdateNodeParameters : CDSStandardRequestParameters
    {
    }

    public class CDSUpdateNodeResponse : CDSDataItem
    {
    }

    public class CDSUploadResponse
    {
        /// <summary>
        /// The upload result wraps the node rather than being a data item itself.
        /// </summary>
        public CDSNode node { get; set; }
    }

    //Usage Count... by File type and total
    public class CDSUsageByType
    {
        /// <summary>
        /// Billable and total are reported separately, so total can include items that billable
        /// does not.
        /// </summary>
        public CDSUsageCount billable { get; set; }
        public CDSUsageCount total { get; set; }
    }

    /// <summary>
    /// subtype
    /// </summary>
    public class CDSUsageCount
    {
        /// <summary>
        /// Both are long so byte totals above 2 GB do not overflow.
        /// </summary>
        public long bytes { get; set; }
        public long count { get; set; }
    }
    //Add child request and response (the child node)
    public class CDSAddChildRequestParameters : CDSStandardRequestParameters
    {
    }
    public class CDSAddChildResponse : CDSDataItem
    {
    }

    //Add property request, body and response (the key and value set)
    public class CDSAddPropertyRequestParameters : CDSStandardRequestParameters
    {
    }
    public class CDSAddPropertyRequestBody
    {
        public string value { get; set; }
    }
    public class CDSAddPropertyResponse : CDSGetPropertyResponse
    {
    }

    //Bulk purge request (recurse travels in the query, the ids in the body) and response
    public class CDSBulkPurgeRequestParameters : CDSStandardRequestParameters
    {
        public bool recurse { get; set; }
    }
    public class CDSBulkPurgeRequestBody
    {
        public List<string> nodeIds { get; set; }
    }
    public class CDSBulkPurgeResponse : CDSStandardResponse
    {
    }

    //Campaign (splash) response
    public class CDSCampaignResponse : CDSStandardResponse
    {
        public string url { get; set; }
    }

    //A benefit held or available, with its end
    public class CDSBenefitItem
    {
        public string benefit { get; set; }
        public DateTime expiration { get; set; }
    }

    public class CDSVideoItem : CDSStandardImage
    {
        public int audioBitrate { get; set; }
        public string audioChannelLayout { get; set; }
        public int audioChannels { get; set; }
        public string audioCodec { get; set; }
        public int audioSampleRate { get; set; }
        /// <summary>
        /// Bitrates and the frame rate are doubles, but audio values are ints.
        /// </summary>
        public double bitrate { get; set; }
        public DateTime createdDate { get; set; }
        /// <summary>
        /// A video item inherits height, width, location, make and model from the image base.
        /// </summary>
        public double duration { get; set; }
        public string encoder { get; set; }
        public int rotate { get; set; }
        public string title { get; set; }
        public double videoBitrate { get; set; }
        public string videoCodec { get; set; }
        public double videoFrameRate { get; set; }
    }
}
