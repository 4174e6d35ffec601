/*
 * Builds the metadata sent to CDS when uploading a file or folder, and issues GET requests for a
 * node, a node property, the quota, the root node and usage. Each request method first awaits
 * EndpointResponse. On success it builds a request against the endpoint's metadataUrl with the app
 * id, gets an authenticated HttpClient for that base URI, tags the message with a metric name, and
 * runs PerformStandardOperation with both the service-wide and the caller's cancellation token. On
 * failure it returns a response that carries only the endpoint status. GetRootNode also wraps its
 * request in the retry handler, and GetMetadataForItemAsync returns null when the local file
 * cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

using SolraBex.Services;
using SolraBex.Services.Authentication;
using SolraBex.Utility;
using SolraBex.UXModels.Transfer;
using PCLStorage;
using Platform.Diagnostics;
using Platform.Storage;
using Platform.Utility;


namespace SolraBex.Services.CDS
{
  public partial class CDSService
  {
    /// <summary>Gets the metadata for an item to provide to CDS when uploading a new file or folder.</summary>
    /// <returns>A <see cref="CDSDataItem"/>.</returns>
    /// <param name="uploadItem">The upload item.</param>
    /// <param name="owner">The owner property value.</param>
    /// <param name="descriptionIn">A description.</param>
    /// <param name="parentsIn">List of new parent IDs.</param>
    /// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
    public async Task<CDSDataItem> GetMetadataForItemAsync(UploadItem uploadItem, string owner, string descriptionIn = null, List<string> parentsIn = null,
                                           CancellationToken? cancellationTokenNullable = null)
    {
      // Both checks run before any work, so a missing upload item or owner fails at once rather
      // than producing half-built metadata.
      Require.IsNotNull(uploadItem, () => uploadItem);
      Require.IsNotNull(owner, () => owner);

      CDSDataItem item;
      // The standard properties are computed once from the upload item and owner and attached
      // unchanged to the new item.
      Dictionary<string, Dictionary<string, string>> properties = GetStandardProperties(uploadItem, owner);

      // A new item always starts untrashed and unrestricted. Description and parents stay null
      // when the caller omits them, and the owner is also recorded as createdBy.
      item             = new CDSDataItem()
      {
        createdBy          = owner,
        description        = descriptionIn,
        exclusivelyTrashed = false,
        name               = uploadItem.Name,
        parents            = parentsIn,
        properties         = properties,
        recursivelyTrashed = false,
        restricted         = false,
      };

      // Any type other than File is treated as a folder, so only files get a hash, dates and
      // content properties.
      if (uploadItem.Type == UploadType.File)
      {
        item.kind = KindFile;

        // Only a non-null, non-empty stored hash is formatted into md5; otherwise md5 keeps its
        // default.
        if (uploadItem.FileItem.MD5 != null && uploadItem.FileItem.MD5.Length > 0)
        {
          item.md5 = MD5.GetMD5String(uploadItem.FileItem.MD5);
        }

        // Every local file read sits inside this try, so a failure here turns the whole result
        // into null instead of a partly filled item.
        try
        {
          // The dates are read from the local path before the file is opened; an exception from
          // either call goes to the catches below.
          item.createdDate                      = FileSystemUtility.GetCreatedDate(uploadItem.PathLocal);
          item.modifiedDate                     = FileSystemUtility.GetModifiedDate(uploadItem.PathLocal);
          // The caller's token is passed only when one was supplied; otherwise the overload
          // without a token is used.
          IFile file                            = cancellationTokenNullable != null
                                                    ? await FileSystem.Current.GetFileFromPathAsync(uploadItem.PathLocal, cancellationTokenNullable.Value)
                                                    : await FileSystem.Current.GetFileFromPathAsync(uploadItem.PathLocal);
          long? size                            = file?.GetSize();
          // A null file or a null size both give 0, so contentProperties.size is never null.
          long sizeValue                        = size == null ? 0 : (long) size;

          // The content type is always the fixed octet-stream value. Path.GetExtension keeps the
          // leading dot, so "notes.txt" gives ".txt".
          CDSContentProperties contentProperties = new CDSContentProperties()
          {
            contentType = ApplicationOctetStream,
            extension   = Path.GetExtension(uploadItem.PathLocal),
            size        = sizeValue,
          };

          item.contentProperties                = contentProperties;
        }
        catch (IOException exception)
        {
          // For I/O and access failures the local path is logged, and the method returns null
          // rather than throwing, so callers must check for null.
          item = null;
          _log.Event(LogEvents.FileAccessError, exception, RuntimeUtility.MethodName(nameof(GetMetadataForItemAsync)), uploadItem.PathLocal);
        }
        catch (UnauthorizedAccessException exception)
        {
          item = null;
          _log.Event(LogEvents.FileAccessError, exception, RuntimeUtility.MethodName(nameof(GetMetadataForItemAsync)), uploadItem.PathLocal);
        }
        catch (Exception exception) when (!(exception is OperationCanceledException))
        {
          // Other exceptions but a cancellation are logged as general errors, without the path.
          item = null;
          _log.Event(LogEvents.GeneralException, exception, RuntimeUtility.MethodName(nameof(GetMetadataForItemAsync)));
        }
      }
      else
      {
        // Folders get only the kind; no md5, dates or content properties are set.
        item.kind                             = KindFolder;
      }

      // The result is null only when a file branch failed in one of the catches; a cancellation
      // propagates to the caller instead.
      return item;
    }

    /// <summary>Gets the node.</summary>
    /// <returns>The node.</returns>
    /// <param name="id">The item ID.</param>
    /// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
    public async Task<CDSResponse<CDSGetNodeResponse>> GetNode(string id, CancellationToken? cancellationTokenNullable = null)
    {
      Require.IsNotNull(id, () => id);

      // The endpoint is resolved on every call because the request's base URI comes from it.
      CDSResponse<CDSGetEndpointResponse>       endpointResponse                    = await EndpointResponse();
      CDSResponse<CDSGetNodeResponse>           node;

      if (endpointResponse.Status == RequestStatus.Success)
      {
        CDSGetEndpointResponse                  endpoint                            = endpointResponse.Content;
        Uri                                     baseUri                             = endpoint.metadataUrl;
        // The id is substituted into the template as is, so id "abc" gives "nodes/abc", relative
        // to metadataUrl.
        string                                  relativeUri                         = "nodes/{id}".Replace("{id}", id);
        Uri                                     relativeUriFull                     = new Uri(relativeUri, UriKind.Relative);
        HttpMethod                              httpMethod                          = HttpMethod.Get;
        CDSGetNodeRequestParameters             request                             = new CDSGetNodeRequestParameters();
        string                                  appId                               = CDSAuthentication.AppId;
        // A fresh message is built per call with an empty parameter object and the app id.
        HttpRequestMessage                      httpRequestMessage                  = BuildRequest(baseUri, relativeUriFull, httpMethod, request, appId);
        // The client is fetched for the same base URI the message was built against.
        HttpClient                              httpClient                          = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);

        // The metric name is attached to the message before sending, so the call is recorded as
        // GetNode.
        SolraBex.Diagnostics.Metrics.ServiceMetric.SetMetricName(httpRequestMessage, SolraBex.Diagnostics.Metrics.ServiceCallName.GetNode);
        // Both the service-wide token and the caller's optional token go to the shared operation.
        node                                                                        = await PerformStandardOperation<CDSGetNodeResponse>(httpClient, httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable: cancellationTokenNullable);
      }
      else
      {
        // Without an endpoint no request is made; the result carries only the endpoint's status
        // and no content.
        node                                                                        = new CDSResponse<CDSGetNodeResponse>(endpointResponse.Status);
      }

      return node;
    }

    /// <summary>Gets the property.</summary>
    /// <returns>The property.</returns>
    /// <param name="id">Identifier.</param>
    /// <param name="owner">Owner.</param>
    /// <param name="key">Key.</param>
    /// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
    public async Task<CDSResponse<CDSGetPropertyResponse>> GetProperty(string id, string owner, string key, CancellationToken? cancellationTokenNullable = null)
    {
      // Each of the three path parts must be present, since each fills a placeholder in the
      // template below.
      Require.IsNotNull(id, () => id);
      Require.IsNotNull(owner, () => owner);
      Require.IsNotNull(key, () => key);

      CDSResponse<CDSGetEndpointResponse>       endpointResponse                    = await EndpointResponse();
      CDSResponse<CDSGetPropertyResponse>       property;

      if (endpointResponse.Status == RequestStatus.Success)
      {
        CDSGetEndpointResponse                  endpoint                            = endpointResponse.Content;
        Uri                                     baseUri                             = endpoint.metadataUrl;
        // Each placeholder is replaced with the raw value, so id "a", owner "o" and key "k" give
        // "nodes/a/properties/o/k".
        string                                  relativeUri                         = "nodes/{id}/properties/{owner}/{key}"
                                                                                        .Replace("{id}", id)
                                                                                        .Replace("{owner}", owner)
                                                                                        .Replace("{key}", key);
        Uri                                     relativeUriFull                     = new Uri(relativeUri, UriKind.Relative);
        HttpMethod                              httpMethod                          = HttpMethod.Get;
        CDSGetPropertyRequestParameters         request                             = new CDSGetPropertyRequestParameters();
        string                                  appId                               = CDSAuthentication.AppId;
        HttpRequestMessage                      httpRequestMessage                  = BuildRequest(baseUri, relativeUriFull, httpMethod, request, appId);
        HttpClient                              httpClient                          = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);

        SolraBex.Diagnostics.Metrics.ServiceMetric.SetMetricName(httpRequestMessage, SolraBex.Diagnostics.Metrics.ServiceCallName.GetProperty);
        // As in the other methods, the global token and the caller's token are both handed to the
        // shared operation.
        property                                                                    = await PerformStandardOperation<CDSGetPropertyResponse>(httpClient, httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable: cancellationTokenNullable);
      }
      else
      {
        // An endpoint failure is passed through as the status, with no property content.
        property                                                                    = new CDSResponse<CDSGetPropertyResponse>(endpointResponse.Status);
      }

      return property;
    }

    /// <summary>Gets the quota.</summary>
    /// <returns>The quota.</returns>
    /// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
    public async Task<CDSResponse<CDSGetQuotaResponse>> GetQuota(CancellationToken? cancellationTokenNullable = null)
    {
      // Quota takes no arguments; only the endpoint lookup can stop the request from being made.
      CDSResponse<CDSGetEndpointResponse>       endpointResponse                    = await EndpointResponse();
      CDSResponse<CDSGetQuotaResponse>          quota;

      if (endpointResponse.Status == RequestStatus.Success)
      {
        CDSGetEndpointResponse                  endpoint                            = endpointResponse.Content;
        Uri                                     baseUri                             = endpoint.metadataUrl;
        // The relative URI comes from configuration instead of a string template.
        Uri                                     relativeUri                         = CDSConfiguration.CDSRelativeUriQuota.Value;
        HttpMethod                              httpMethod                          = HttpMethod.Get;
        CDSGetQuotaRequestParameters            request                             = new CDSGetQuotaRequestParameters();
        string                                  appId                               = CDSAuthentication.AppId;
        HttpRequestMessage                      httpRequestMessage                  = BuildRequest(baseUri, relativeUri, httpMethod, request, appId);
        HttpClient                              httpClient                          = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);

        SolraBex.Diagnostics.Metrics.ServiceMetric.SetMetricName(httpRequestMessage, SolraBex.Diagnostics.Metrics.ServiceCallName.GetQuota);
        quota                                                                       = await PerformStandardOperation<CDSGetQuotaResponse>(httpClient, httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable: cancellationTokenNullable);
      }
      else
      {
        // The endpoint status is returned without making the quota request.
        quota                                                                       = new CDSResponse<CDSGetQuotaResponse>(endpointResponse.Status);
      }

      return quota;
    }

    /// <summary>Gets the root node.</summary>
    /// <returns>The root node.</returns>
    /// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
    public async Task<CDSResponse<CDSGetRootNodeResponse>> GetRootNode(CancellationToken? cancellationTokenNullable = null)
    {
      // GetRootNode is the only method here whose request goes through the retry handler.
      CDSResponse<CDSGetEndpointResponse>       endpointResponse                    = await EndpointResponse();
      CDSResponse<CDSGetRootNodeResponse>       returnValue;

      // The result is seeded with the endpoint status, so an endpoint failure is returned as is.
      // On success each attempt below overwrites it, so the caller gets the last attempt's
      // response.
      returnValue                                                                   = new CDSResponse<CDSGetRootNodeResponse>(endpointResponse.Status);

      if (endpointResponse.Status == RequestStatus.Success)
      {
        CDSGetEndpointResponse                  endpoint                            = endpointResponse.Content;
        Uri                                     baseUri                             = endpoint.metadataUrl;
        Uri                                     relativeUri                         = CDSConfiguration.CDSRelativeUriNodes.Value;
        HttpMethod                              httpMethod                          = HttpMethod.Get;
        // The root is requested from the general nodes URI with the filter "isRoot:true", not from
        // a dedicated path.
        CDSGetRootNodeRequestParameters         request                             = new CDSGetRootNodeRequestParameters() { filters = "isRoot:true" };
        string                                  appId                               = CDSAuthentication.AppId;

        // The retry handler is given CancellationToken.None, so the caller's tokens reach only the
        // inner operation, not the handler itself.
        await _retryHandler.SendWithRetryAsync(async () =>
        {
          // The message is rebuilt inside the lambda because HttpClient does not accept the same
          // HttpRequestMessage for a second send.
          HttpRequestMessage                    httpRequestMessage                  = BuildRequest(baseUri, relativeUri, httpMethod, request, appId);

          SolraBex.Diagnostics.Metrics.ServiceMetric.SetMetricName(httpRequestMessage, SolraBex.Diagnostics.Metrics.ServiceCallName.GetRootNode);

          HttpClient                            httpClient                          = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);

          // Each attempt replaces returnValue, so no earlier attempt's response survives past a
          // retry.
          returnValue                                                               = await PerformStandardOperation<CDSGetRootNodeResponse>(httpClient, httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable: cancellationTokenNullable);
          // The value mapped from the response's original status code is what the retry handler
          // receives from each attempt.
          return MapToOfficialMessage(returnValue.OriginalResponseStatusCode);
        }, CancellationToken.None);
      }

      // The result is either the seeded endpoint status or the last attempt's response.
      return returnValue;
    }

    /// <summary>Gets the usage.</summary>
    /// <returns>The usage.</returns>
    /// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
    public async Task<CDSResponse<CDSGetUsageResponse>> GetUsage(CancellationToken? cancellationTokenNullable = null)
    {
      // Usage follows the same endpoint-then-request flow as quota, without retries.
      CDSResponse<CDSGetEndpointResponse>       endpointResponse                    = await EndpointResponse();
      CDSResponse<CDSGetUsageResponse>          usage;

      if (endpointResponse.Status == RequestStatus.Success)
      {
        CDSGetEndpointResponse                  endpoint                            = endpointResponse.Content;
        Uri                                     baseUri                             = endpoint.metadataUrl;
        // The relative URI comes from configuration, like the quota URI.
        Uri                                     relativeUri                         = CDSConfiguration.CDSRelativeUriUsage.Value;
        HttpMethod                              httpMethod                          = HttpMethod.Get;
        CDSGetUsageRequestParameters            request                             = new CDSGetUsageRequestParameters();
        string                                  appId                               = CDSAuthentication.AppId;
        HttpRequestMessage                      httpRequestMessage                  = BuildRequest(baseUri, relativeUri, httpMethod, request, appId);
        HttpClient                              httpClient                          = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);

        SolraBex.Diagnostics.Metrics.ServiceMetric.SetMetricName(httpRequestMessage, SolraBex.Diagnostics.Metrics.ServiceCallName.GetUsage);
        // The call is recorded under the GetUsage metric name set on the message above.
        usage                                                                       = await PerformStandardOperation<CDSGetUsageResponse>(httpClient, httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable: cancellationTokenNullable);
      }
      else
      {
        // When the endpoint lookup fails, its status is the result and no usage request is sent.
        usage                                                                       = new CDSResponse<CDSGetUsageResponse>(endpointResponse.Status);
      }

      // The caller must check the response status before reading content, since the failure path
      // sets no content.
      return usage;
    }
  }
}
