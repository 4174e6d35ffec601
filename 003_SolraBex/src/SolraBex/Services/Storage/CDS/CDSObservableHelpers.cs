using System;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using SolraBex.Services.CDS;
using SolraBex.UXModels.Transfer.Items;

namespace SolraBex.Services.Storage.CDS
{
    /// <summary>
    /// Turns a CDS request into its content, or into the exception its status stands for, as the
    /// transfer items handle them.
    /// </summary>
    public static class CDSObservableHelpers
    {
        /// <summary>
        /// As UnwrapCDSRequest: the request is made up to retryCount times while it fails on the
        /// way (WebException).
        /// </summary>
        public static IObservable<T> RetryCDSRequest<T>(IObservable<CDSResponse<T>> request, int retryCount)
        {
            return UnwrapCDSRequest(request, retryCount);
        }

        /// <summary>
        /// The content on Success. Duplicate becomes FileConflictException, OverQuota
        /// OverQuotaException, the answers worth another try WebException (the request is made up
        /// to retryCount times), and the rest HttpRequestException.
        /// </summary>
        public static IObservable<T> UnwrapCDSRequest<T>(IObservable<CDSResponse<T>> request, int retryCount)
        {
            var unwrapped = request.Select(Unwrap);
            return retryCount > 1
                ? unwrapped.Catch((WebException nopException) => UnwrapCDSRequest(request, retryCount - 1))
                : unwrapped;
        }

        private static T Unwrap<T>(CDSResponse<T> response)
        {
            var uri = response.HttpResponseMessage == null ? null : response.HttpResponseMessage.RequestMessage.RequestUri;
            switch (response.Status)
            {
                case RequestStatus.Success:
                    return response.Content;

                case RequestStatus.Duplicate:
                    throw new FileConflictException(Convert.ToString(uri));

                case RequestStatus.OverQuota:
                    throw new OverQuotaException(string.Format("Over quota: {0}", uri));

                case RequestStatus.RetryLater:
                case RequestStatus.RetryNow:
                case RequestStatus.Throttle:
                case RequestStatus.Unknown:
                    throw new WebException(string.Format("{0}: {1}", response.Status, uri));

                default:
                    throw new HttpRequestException(string.Format("{0}: {1}", response.Status, uri));
            }
        }
    }
}
