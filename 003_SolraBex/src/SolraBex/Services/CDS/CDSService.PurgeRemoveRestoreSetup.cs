/*
 * Sends node and property removal, child unlinking and trash restore calls to the CDS service, and
 * starts account setup. PurgeNode, PurgeProperty, RemoveChild and Restore follow the same
 * sequence. They check their arguments, fetch the endpoint metadata, and build a relative path
 * from a template. They then build the request message with the app id, tag it with a metric name,
 * get an authenticated client for the metadata base URL and run it through
 * PerformStandardOperation. SetupAccount fetches the endpoint and hands it to another overload.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.CompilerServices;
using SolraBex.Services.Authentication;
using Platform.Diagnostics;
using System.Linq.Expressions; 
using System.Net.Http;
using SolraBex.Services.Storage.CDS;
using SolraBex.Diagnostics;
using SolraBex.Diagnostics.Metrics;
using System.IO;
using SolraBex.UXModels.Transfer; using SolraBex.UXModels;

namespace SolraBex.Services.CDS
{
  public partial class CDSService
  {
    /// <summary>
    /// Purges the node.
    /// </summary>
    /// <returns>The node.</returns>
    /// <param name="id">The identifier.</param>
    /// <param name="recurseIn">Recurse in.</param>
    /// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
    public async Task<CDSResponse<CDSPurgeNodeResponse>> PurgeNode(string id, bool recurseIn, CancellationToken? cancellationTokenNullable = null)
    {
      CDSResponse<CDSPurgeNodeResponse> returnValue;
      // The id is checked before any await, so a missing id fails before the endpoint lookup or
      // any network work.
      Require.IsNotNull(id, () => id);

      // The endpoint lookup supplies the base URL for the metadata calls, so it must run before
      // any URI is built.
      var endpointResponse = await EndpointResponse();

      // On any non-success status no HTTP request is built or sent; the else branch carries that
      // status back to the caller instead.
      if (endpointResponse.Status == RequestStatus.Success)
      {
        var metadata = endpointResponse.Content;
        var baseUri = metadata.metadataUrl;

        // The id is spliced into the template as given: for id "abc" the path becomes "nodes/abc",
        // which BuildRequest pairs with the metadata base URL.
        var relativePath = "nodes/{id}".Replace("{id}", id);
        var relativeUri = new Uri(relativePath, UriKind.Relative);

        var httpMethod = HttpMethod.Delete;

        var request = new CDSPurgeNodeRequestParameters();
        // Only this request object carries a value; recurseIn is passed through so the purge can
        // extend below the node.
        request.recurse = recurseIn;

        // The app id is read from CDSAuthentication at call time and handed to BuildRequest with
        // the other request parts.
        var appIdLocal = CDSAuthentication.AppId;

        var message = BuildRequest(baseUri, relativeUri, httpMethod, request, appIdLocal);
        // The metric name is attached to the message itself, so it must be set after BuildRequest
        // creates the message and before it is sent.
        ServiceMetric.SetMetricName(message, ServiceCallName.PurgeNode);

        // The client is requested for the same base URL the message was built against.
        var client = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
        // Both the service-wide token and the optional per-call token are passed on, so
        // PerformStandardOperation can stop the call on either.
        returnValue = await PerformStandardOperation<CDSPurgeNodeResponse>(client, message, _cancellationTokenGlobal, cancellationTokenNullable);
      }
      else
      {
        // The failure response holds only the endpoint status and no content.
        returnValue = new CDSResponse<CDSPurgeNodeResponse>(endpointResponse.Status);
      }

      return returnValue;
    }

    /// <summary>
    /// Purges the property.
    /// </summary>
    /// <returns>The property.</returns>
    /// <param name="id">The identifier.</param>
    /// <param name="owner">Owner.</param>
    /// <param name="key">The key.</param>
    /// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
    public async Task<CDSResponse<CDSPurgePropertyResponse>> PurgeProperty(string id, string owner, string key, CancellationToken? cancellationTokenNullable = null)
    {
      CDSResponse<CDSPurgePropertyResponse> returnValue;
      Require.IsNotNull(id, () => id);
      Require.IsNotNull(owner, () => owner);
      Require.IsNotNull(key, () => key);

      var endpointResponse = await EndpointResponse();

      if (endpointResponse.Status == RequestStatus.Success)
      {
        var metadata = endpointResponse.Content;
        var baseUri = metadata.metadataUrl;

        // Placeholders are replaced one after another: id "n1", owner "o" and key "k" give
        // "nodes/n1/properties/o/k".
        var relativePath = "nodes/{id}/properties/{owner}/{key}".Replace("{id}", id);
        relativePath = relativePath.Replace("{owner}", owner);
        relativePath = relativePath.Replace("{key}", key);
        var relativeUri = new Uri(relativePath, UriKind.Relative);

        var httpMethod = HttpMethod.Delete;

        // This request object is built without setting any value on it, unlike the one in
        // PurgeNode.
        var request = new CDSPurgePropertyRequestParameters();

        var appIdLocal = CDSAuthentication.AppId;

        var message = BuildRequest(baseUri, relativeUri, httpMethod, request, appIdLocal);
        ServiceMetric.SetMetricName(message, ServiceCallName.PurgeProperty);

        var client = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
        returnValue = await PerformStandardOperation<CDSPurgePropertyResponse>(client, message, _cancellationTokenGlobal, cancellationTokenNullable);
      }
      else
      {
        returnValue = new CDSResponse<CDSPurgePropertyResponse>(endpointResponse.Status);
      }

      return returnValue;
    }

    /// <summary>
    /// Removes the child.
    /// </summary>
    /// <returns>The child.</returns>
    /// <param name="parentId">Parent identifier.</param>
    /// <param name="childId">Child identifier.</param>
    /// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
    public async Task<CDSResponse<CDSRemoveChildResponse>> RemoveChild(string parentId, string childId, CancellationToken? cancellationTokenNullable = null)
    {
      CDSResponse<CDSRemoveChildResponse> returnValue;
      Require.IsNotNull(parentId, () => parentId);
      Require.IsNotNull(childId, () => childId);

      var endpointResponse = await EndpointResponse();

      if (endpointResponse.Status == RequestStatus.Success)
      {
        var metadata = endpointResponse.Content;
        var baseUri = metadata.metadataUrl;

        // With parentId "p1" and childId "c1" the two replacements give "nodes/p1/children/c1".
        // Only the parent-to-child link in the path is targeted.
        var relativePath = "nodes/{parent}/children/{child}".Replace("{parent}", parentId);
        relativePath = relativePath.Replace("{child}", childId);
        var relativeUri = new Uri(relativePath, UriKind.Relative);

        var httpMethod = HttpMethod.Delete;

        var request = new CDSRemoveChildRequestParameters();

        var appIdLocal = CDSAuthentication.AppId;

        var message = BuildRequest(baseUri, relativeUri, httpMethod, request, appIdLocal);
        ServiceMetric.SetMetricName(message, ServiceCallName.RemoveChild);

        var client = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
        returnValue = await PerformStandardOperation<CDSRemoveChildResponse>(client, message, _cancellationTokenGlobal, cancellationTokenNullable);
      }
      else
      {
        returnValue = new CDSResponse<CDSRemoveChildResponse>(endpointResponse.Status);
      }

      return returnValue;
    }

    /// <summary>
    /// Restore the specified id.
    /// </summary>
    /// <param name="id">The identifier.</param>
    /// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
    public async Task<CDSResponse<CDSRestoreResponse>> Restore(string id, CancellationToken? cancellationTokenNullable = null)
    {
      CDSResponse<CDSRestoreResponse> returnValue;
      Require.IsNotNull(id, () => id);

      var endpointResponse = await EndpointResponse();

      if (endpointResponse.Status == RequestStatus.Success)
      {
        var metadata = endpointResponse.Content;
        var baseUri = metadata.metadataUrl;

        // Restore works on the trash path, not the nodes path: id "abc" gives "trash/abc/restore".
        var relativePath = "trash/{id}/restore".Replace("{id}", id);
        var relativeUri = new Uri(relativePath, UriKind.Relative);

        // Restore is the only call in this group sent as POST; the others use DELETE.
        var httpMethod = HttpMethod.Post;

        var request = new CDSRestoreRequestParameters();

        var appIdLocal = CDSAuthentication.AppId;

        var message = BuildRequest(baseUri, relativeUri, httpMethod, request, appIdLocal);
        ServiceMetric.SetMetricName(message, ServiceCallName.Restore);

        var client = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
        returnValue = await PerformStandardOperation<CDSRestoreResponse>(client, message, _cancellationTokenGlobal, cancellationTokenNullable);
      }
      else
      {
        returnValue = new CDSResponse<CDSRestoreResponse>(endpointResponse.Status);
      }

      return returnValue;
    }

    /// <summary>
    /// Setups the account.
    /// </summary>
    /// <returns>The account.</returns>
    /// <param name="termsOfUseIn">Terms of use in.</param>
    /// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
    public async Task<CDSResponse<CDSSetupAccountResponse>> SetupAccount(string termsOfUseIn, CancellationToken? cancellationTokenNullable = null)
    {
      // The endpoint status is not checked here; the overload receives the response whether or not
      // the lookup succeeded.
      var endpointResponse = await EndpointResponse();
      // The terms-of-use value and the optional token pass through unchanged to the overload that
      // does the work.
      return await SetupAccount(endpointResponse, termsOfUseIn, cancellationTokenNullable);
    }
  }
}
