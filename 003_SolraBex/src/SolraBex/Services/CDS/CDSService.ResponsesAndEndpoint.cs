/*
 * Sends HTTP requests for the CDS service and turns each outcome into a CDSResponse carrying a
 * RequestStatus that tells callers whether to use the result, retry, back off or stop.
 * GetResponseMessage sends one request, logs its timing and maps exceptions and failing status
 * codes to statuses, and GetResponseStream opens the body of a message it returned.
 * GetEndpointAsync and GetEndpointAsyncCached share the _endpointResponse and _endpointTask
 * fields, so a fetched endpoint result is kept and handed back on later calls.
 * PerformListOperation pages through a listing by feeding each page's nextToken back into the
 * request parameters and gathering the items of every page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Utility;
using Newtonsoft.Json;
using Platform.Diagnostics;
using SQLite;
// ReSharper disable CyclomaticComplexity
// ReSharper disable StyleCop.SA1009
// ReSharper disable ExcessiveIndentation

namespace SolraBex.Services.CDS
{
    public partial class CDSService
    {
        /// <summary>
        /// Sends the request and counts it in _messagesSent. A success code returns Success with
        /// the message. Otherwise EnsureSuccessStatusCode throws HttpRequestException, and that
        /// handler maps the status code to a RequestStatus. Cancellation is rethrown, WebException
        /// becomes RetryLater, and other exceptions become Fatal.
        /// </summary>
        private async Task<CDSResponse<HttpResponseMessage>> GetResponseMessage(HttpClient httpClient,
            HttpRequestMessage httpRequestMessage, HttpCompletionOption completionOption,
            CancellationToken? cancellationTokenNullable, string caller)
        {
            // Declared outside the try so the HttpRequestException handler can still read the
            // status code of a message received before the throw.
            HttpResponseMessage httpResponseMessage = null;
            // Starts empty so the Forbidden case can call Contains without a null check when the
            // body was never read.
            var content = string.Empty;

            try
            {
                var stopWatch = new Stopwatch();
                stopWatch.Start();

                // With a null token the send cannot be cancelled. A supplied token can make
                // SendAsync throw OperationCanceledException, which the handler below rethrows.
                if (cancellationTokenNullable != null)
                {
                    httpResponseMessage = await httpClient
                        .SendAsync(httpRequestMessage, completionOption, cancellationTokenNullable.Value);

                    // The counter is raised only after SendAsync returns, so sends that throw are
                    // not counted.
                    _messagesSent++;
                }
                else
                {
                    httpResponseMessage = await httpClient.SendAsync(httpRequestMessage, completionOption);

                    _messagesSent++;
                }

                stopWatch.Stop();
                var elapsed = stopWatch.Elapsed;
                // The logged time covers only SendAsync. With ResponseHeadersRead as the
                // completion option, it ends when the headers arrive, before the body is read.
                _log.Event(LogEvents.ServiceCall, caller, elapsed, httpRequestMessage.RequestUri);

                if (!httpResponseMessage.IsSuccessStatusCode)
                {
                    // The body is read only for failing responses, because the Forbidden branch
                    // needs its text to tell an over-quota rejection from other 403s.
                    content = await httpResponseMessage.Content.ReadAsStringAsync();
                }

                // Throws HttpRequestException for a non-success code, which sends the message into
                // the status mapping below instead of the Success return.
                httpResponseMessage.EnsureSuccessStatusCode();

                return new CDSResponse<HttpResponseMessage>(RequestStatus.Success, httpResponseMessage,
                    httpResponseMessage.StatusCode);
            }
            catch (FormatException fe)
            {
                _log.Event(LogEvents.FormatException, fe, RuntimeUtility.MethodName("GetResponseMessage"));
                return new CDSResponse<HttpResponseMessage>(RequestStatus.Fatal);
            }
            catch (HttpRequestException hre)
            {
                _log.Event(LogEvents.HttpRequestException, hre, RuntimeUtility.MethodName("GetResponseMessage"));

                // A null message means SendAsync itself threw, so there is no status code to
                // classify.
                if (httpResponseMessage == null)
                {
                    return new CDSResponse<HttpResponseMessage>(RequestStatus.Unknown);
                }

                switch (httpResponseMessage.StatusCode)
                {
                    case HttpStatusCode.OK:
                    case HttpStatusCode.Created:
                    case HttpStatusCode.Accepted:
                    case HttpStatusCode.NonAuthoritativeInformation:
                    case HttpStatusCode.NoContent:
                    case HttpStatusCode.ResetContent:
                    case HttpStatusCode.PartialContent:

                        // 200, 201, 202, 203, 204, 205, 206 succeeded.
                        return new CDSResponse<HttpResponseMessage>(RequestStatus.Success, httpResponseMessage,
                            httpResponseMessage.StatusCode);

                    // These client errors, the redirect codes 300, 301 and 305, and the listed
                    // server errors all fall through to one Fatal result.
                    case HttpStatusCode.BadRequest:
                    case HttpStatusCode.PaymentRequired:
                    case HttpStatusCode.NotFound:
                    case HttpStatusCode.MethodNotAllowed:
                    case HttpStatusCode.NotAcceptable:
                    case HttpStatusCode.Gone:
                    case HttpStatusCode.LengthRequired:
                    case HttpStatusCode.PreconditionFailed:
                    case HttpStatusCode.RequestEntityTooLarge:
                    case HttpStatusCode.RequestUriTooLong:
                    case HttpStatusCode.UnsupportedMediaType:
                    case HttpStatusCode.RequestedRangeNotSatisfiable:
                    case HttpStatusCode.ExpectationFailed:

                        // 300, 301, 305
                    case HttpStatusCode.Ambiguous:
                    case HttpStatusCode.Moved:
                    case HttpStatusCode.UseProxy:

                        // 500, 501, 502, 505
                    case HttpStatusCode.InternalServerError:
                    case HttpStatusCode.NotImplemented:
                    case HttpStatusCode.BadGateway:
                    case HttpStatusCode.HttpVersionNotSupported:
                        return new CDSResponse<HttpResponseMessage>(RequestStatus.Fatal, httpResponseMessage,
                            httpResponseMessage.StatusCode);

                    // 409 Conflict gets its own Duplicate status, separate from Fatal.
                    case HttpStatusCode.Conflict:
                        return new CDSResponse<HttpResponseMessage>(RequestStatus.Duplicate, httpResponseMessage,
                            httpResponseMessage.StatusCode);

                    // These redirect and informational codes map to RetryNow, while the 408 and
                    // 504 timeouts below map to RetryLater.
                    case HttpStatusCode.Found:
                    case HttpStatusCode.SeeOther:
                    case HttpStatusCode.NotModified:
                    case HttpStatusCode.TemporaryRedirect:
                    case HttpStatusCode.Continue:
                    case HttpStatusCode.SwitchingProtocols:
                        return new CDSResponse<HttpResponseMessage>(RequestStatus.RetryNow, httpResponseMessage,
                            httpResponseMessage.StatusCode);

                    case HttpStatusCode.RequestTimeout:
                    case HttpStatusCode.GatewayTimeout:
                        return new CDSResponse<HttpResponseMessage>(RequestStatus.RetryLater, httpResponseMessage,
                            httpResponseMessage.StatusCode);

                    case HttpStatusCode.Forbidden:
                        // Example: a 403 whose body contains the exact, case-sensitive phrase
                        // "File size exceeds account allowance" becomes OverQuota. Any other 403
                        // body, including the empty string, becomes Fatal.
                        if (content.Contains("File size exceeds account allowance"))
                        {
                            return new CDSResponse<HttpResponseMessage>(RequestStatus.OverQuota, httpResponseMessage,
                                httpResponseMessage.StatusCode);
                        }

                        return new CDSResponse<HttpResponseMessage>(RequestStatus.Fatal, httpResponseMessage,
                            httpResponseMessage.StatusCode);

                    case HttpStatusCode.ServiceUnavailable:
                        // This means we are being throttled
                        return new CDSResponse<HttpResponseMessage>(RequestStatus.Throttle, httpResponseMessage,
                            httpResponseMessage.StatusCode);

                    case HttpStatusCode.Unauthorized:
                    case HttpStatusCode.ProxyAuthenticationRequired:
                        return new CDSResponse<HttpResponseMessage>(RequestStatus.Unauthorized, httpResponseMessage,
                            httpResponseMessage.StatusCode);

                    case HttpStatusCode.UpgradeRequired:
                    case HttpStatusCode.Unused:
                        return new CDSResponse<HttpResponseMessage>(RequestStatus.Unknown, httpResponseMessage,
                            httpResponseMessage.StatusCode);

                    // Any status code not named above falls back to Fatal and still carries the
                    // message and its code.
                    default:
                        return new CDSResponse<HttpResponseMessage>(RequestStatus.Fatal, httpResponseMessage,
                            httpResponseMessage.StatusCode);
                }
            }
            catch (WebException we)
            {
                _log.Event(LogEvents.WebException, we, RuntimeUtility.MethodName("GetResponseMessage"));
                // A WebException returns RetryLater with no message or status code attached.
                return new CDSResponse<HttpResponseMessage>(RequestStatus.RetryLater);
            }
            catch (InvalidOperationException ioe)
            {
                _log.Event(LogEvents.InvalidOperationException, ioe, RuntimeUtility.MethodName("GetResponseMessage"));
                return new CDSResponse<HttpResponseMessage>(RequestStatus.Fatal);
            }
            catch (OperationCanceledException)
            {
                // This is typically the cancellation exception, which we don't want to 
                // report as a generic exception.
                throw;
            }
            catch (Exception e)
            {
                // OperationCanceledException never reaches this point, including the
                // TaskCanceledException that an HttpClient timeout raises, because the handler
                // above rethrows it.
                _log.Event(LogEvents.GeneralException, e, RuntimeUtility.MethodName("GetResponseMessage"));
                return new CDSResponse<HttpResponseMessage>(RequestStatus.Fatal);
            }
        }

        /// <summary>
        /// Opens the content stream of a message from GetResponseMessage. If the message or its
        /// content is missing, it logs ResponseError with the status code, if any, and returns
        /// null, so callers must check for null.
        /// </summary>
        private async Task<Stream> GetResponseStream(HttpResponseMessage httpResponseMessage,
            CancellationToken? cancellationTokenNullable)
        {
            if (httpResponseMessage != null && httpResponseMessage.Content != null)
            {
                // Cancellation is checked once before the stream is opened; ReadAsStreamAsync
                // itself is called without the token.
                cancellationTokenNullable?.ThrowIfCancellationRequested();
                return await httpResponseMessage.Content.ReadAsStreamAsync();
            }

            _log.Event(LogEvents.ResponseError, RuntimeUtility.MethodName("GetResponseStream"),
                httpResponseMessage?.StatusCode);

            return null;
        }

        /// <summary>
        /// Loads the endpoint through EndpointResponse. If IsValidAccount reports false, it
        /// overwrites the stored _endpointResponse with Unauthorized. Because GetEndpointAsync
        /// returns any non-null stored value, later calls there also get Unauthorized until the
        /// field is replaced.
        /// </summary>
        public async Task<CDSResponse<CDSGetEndpointResponse>> GetEndpointAsyncCached()
        {
            await EndpointResponse();

            Require.IsNotNull(_endpointResponse, () => _endpointResponse, "EndpointResponse");

            var validToken = await IsValidAccount();

            if (!validToken)
            {
                _endpointResponse = new CDSResponse<CDSGetEndpointResponse>(RequestStatus.Unauthorized);
            }

            return _endpointResponse;
        }

        /// <summary>
        /// Returns the stored _endpointResponse when it is set. Otherwise it awaits _endpointTask,
        /// first starting a new GetEndpoint call when there is no task or the previous one has
        /// finished.
        /// </summary>
        public async Task<CDSResponse<CDSGetEndpointResponse>> GetEndpointAsync()
        {
            if (_endpointResponse == null)
            {
                // IsCompleted is also true for canceled and faulted tasks, so any finished task is
                // replaced here. A task still running is reused, letting concurrent callers await
                // the same request.
                if (_endpointTask == null || _endpointTask.IsCompleted || _endpointTask.IsCanceled ||
                    _endpointTask.IsFaulted)
                {
                    // just restart it.
                    _endpointTask = GetEndpoint(_httpClientProvider, _cancellationTokenGlobal);
                }

                if (_endpointTask == null)
                {
                    throw new ArgumentNullException("_endpointTask is null");
                }

                // Whatever status the task produces, failures included, is stored and returned on
                // later calls, since only a null field leads to a new fetch.
                _endpointResponse = await _endpointTask;
            }

            return _endpointResponse;
        }

        /// <summary>
        /// Requests pages through _retryHandler and appends each page's data to items. It stops
        /// when a page fails, lacks content or data, or has no nextToken, or after the first page
        /// when shortCircuit is set. The result carries the last page's status and status code
        /// together with all gathered items and the reported count.
        /// </summary>
        public async Task<CDSResponse<CDSStandardListResponse>> PerformListOperation(HttpClient authenticatedHttpClient,
            HttpRequestMessage httpRequestMessage, CDSStandardListRequestParameters standardListRequest,
            bool shortCircuit, CancellationToken? cancellationTokenGlobalNullable,
            CancellationToken? cancellationTokenLocalNullable)
        {
            CDSResponse<CDSStandardListResponse> response = null;
            var items = new List<CDSDataItem>();
            long count = 0;
            var isComplete = false;

            // The lambda sets the outer response variable as a side effect. The retry handler sees
            // only the HttpResponseMessage that MapToOfficialMessage builds from the original
            // status code, and the loop reads response after the handler returns.
            // httpRequestMessage is reassigned on every attempt, so each retry and each page
            // starts from the previously modified request plus the current parameters.
            Func<Task<HttpResponseMessage>> requestPage = async () =>
            {
                // Modify our request, using parameters.
                httpRequestMessage = ModifyListRequest(httpRequestMessage, standardListRequest);

                response = await PerformStandardOperation<CDSStandardListResponse>(authenticatedHttpClient,
                    httpRequestMessage, cancellationTokenGlobalNullable, cancellationTokenLocalNullable);

                return MapToOfficialMessage(response.OriginalResponseStatusCode);
            };

            do
            {
                // CancellationToken.None is passed to the retry handler, so cancellation reaches
                // the request only through the two tokens captured by requestPage.
                await _retryHandler.SendWithRetryAsync(requestPage, CancellationToken.None);

                Require.IsNotNull(response, () => response, "PerformListOperation");

                // A failing page ends the loop, and its status becomes the overall result even
                // though items from earlier pages are still returned.
                if (response.Status != RequestStatus.Success)
                {
                    isComplete = true;
                    continue;
                }

                if (response.Content == null)
                {
                    isComplete = true;
                    continue;
                }

                if (response.Content.data == null)
                {
                    isComplete = true;
                    continue;
                }

                // count takes the first page's value. If that page reports 0, count stays 0 and
                // the next page's count is taken as if it were the first.
                if (count == 0)
                {
                    count = response.Content.count;
                }
                else
                {
                    // Example: the first page reports 120 and a later page reports 118. The change
                    // is logged as TotalChanged, and 118 becomes the count that is returned.
                    if (count != response.Content.count)
                    {
                        // We've been told the files are different.
                        // Something happened.  Tell the log system
                        // and then set the total to the new value.
                        var msg =
                            string.Format(CultureInfo.InvariantCulture, 
                                "The count of files has changed from '{0}' to '{1}'", count,
                                response.Content.count);

                        _log.Event(LogEvents.TotalChanged,
                            RuntimeUtility.MethodName("PerformListOperation"), msg);

                        count = response.Content.count;
                    }
                }

                items.AddRange(response.Content.data);

                if (response.Content.nextToken == null)
                {
                    isComplete = true;
                    continue;
                }

                if (shortCircuit)
                {
                    isComplete = true;
                    continue;
                }

                // Puts the token into standardListRequest, which ModifyListRequest reads on the
                // next pass to request the following page.
                standardListRequest.startToken = response.Content.nextToken;
            } while (!isComplete);

            if (response == null)
            {
                // should never happen.
                return new CDSResponse<CDSStandardListResponse>(RequestStatus.Unknown);
            }

            // The content holds the items of every successful page, not just the last one, and its
            // count is the total the server reported rather than items.Count.
            var content = new CDSStandardListResponse { count = count, data = items };

            return new CDSResponse<CDSStandardListResponse>(response.Status, content,
                response.OriginalResponseStatusCode);
        }

    }
}
