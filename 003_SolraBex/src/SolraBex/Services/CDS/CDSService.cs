/*
 * Answers account questions for one signed-in user through an authenticated HTTP client provider
 * and a retry handler. The plan checks pass fixed sets of service plan codes to
 * EvaluateBenefitForUser along with a quota response, and the region check scans an
 * available-benefits response for the prime benefit code. IsValidAccount asks GetEndpoint only
 * until an answer is stored in _accountValidator, and later calls reuse that answer for the life
 * of the instance.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using PCLStorage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using ReactiveUI;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.CompilerServices;
using SolraBex.Services.Authentication;
using SolraBex.Services.Backoff;
using SolraBex.UXModels.Transfer;
using Autofac;
using Platform.Diagnostics;

namespace SolraBex.Services.CDS {
	public partial class CDSService {
		#region constants
		public const string ApplicationOctetStream = "application/octet-stream";
		public const string FieldName_CreationTimeUtc = "CreationTimeUtc";
		public const string FieldName_LastAccessTimeUtc = "LastAccessTimeUtc";
		public const string FieldName_LastWriteTimeUtc = "LastWriteTimeUtc";
		public const string FieldName_PathClient = "pathClient";
		public const string FieldName_PathServer = "pathServer";
		public const string KindAsset = "ASSET";
		public const string KindFile = "FILE";
		public const string KindFolder = "FOLDER";
		private const int CDSNodeLimit = 1000;
		private const string ContentDispositionFileData = "file";
		private const string ContentDispositionMetadata = "metadata";
		private const string PatchOperation = "PATCH";
		private const string ServicePlanPrimeBenefit = "CDSPB00001";
		private const string ServicePlanUnlimitedEverything = "CDSPUS0002";
		private const string ServicePlanUnlimitedEverythingTrial = "CDSPUS0000";
		private const string ServicePlanUnlimitedPhotos = "CDSPUS0003";
		private const string ServicePlanUnlimitedPhotosTrial = "CDSPUS0001";
		#endregion

		#region data
		private readonly CancellationToken _cancellationTokenGlobal;
		private readonly AuthenticatedClientProvider _httpClientProvider;
		private readonly RetryHandler _retryHandler;

		/// <summary>
		/// Holds the single account-validity answer for this instance; a fresh one is created in
		/// the constructor, and once completed it is never replaced.
		/// </summary>
		private TaskCompletionSource<bool> _accountValidator;
		private CDSResponse<CDSGetEndpointResponse> _endpointResponse;
		private Task<CDSResponse<CDSGetEndpointResponse>> _endpointTask;
		#endregion

		/// <summary>
		/// Builds a PandaRetryHandler from the network detector and forwards to the main
		/// constructor, so callers need not supply a retry handler.
		/// </summary>
		public CDSService(AuthenticatedClientProvider httpClientProvider, CancellationToken cancellationToken, Amazon.Auth.Map.INetworkDetector detector) : this (httpClientProvider, new PandaRetryHandler(detector), cancellationToken) { }

		public CDSService(AuthenticatedClientProvider httpClientProvider, RetryHandler retryHandler, CancellationToken cancellationToken) {
			_httpClientProvider = Require.IsNotNull (httpClientProvider, () => httpClientProvider);
			_cancellationTokenGlobal = Require.IsNotNull (cancellationToken, () => cancellationToken);
			_retryHandler = Require.IsNotNull (retryHandler, () => retryHandler);

			// Starts incomplete, which makes the first IsValidAccount call go to the network.
			_accountValidator = new TaskCompletionSource<bool> ();
		}

		public string AppId {
			get { return CDSAuthentication.AppId; }
		}

		public string FriendlyName {
			get { return CDSAuthentication.AppIdFriendlyName; }
		}

		#region GetQuota
		public bool HasPrime(CDSGetQuotaResponse response) {
			return EvaluateBenefitForUser (response, new string[] { ServicePlanPrimeBenefit });
		}

		public bool HasUnlimitedEverything(CDSGetQuotaResponse response) {
			return EvaluateBenefitForUser (response, new string[] { ServicePlanUnlimitedEverythingTrial, ServicePlanUnlimitedEverything });
		}

		public bool HasUnlimitedPhotos(CDSGetQuotaResponse response) {
			// The photos check accepts a superset of plans: a response carrying only
			// ServicePlanUnlimitedEverything passes both HasUnlimitedEverything and
			// HasUnlimitedPhotos, and one carrying only ServicePlanPrimeBenefit passes HasPrime
			// and HasUnlimitedPhotos.
			return EvaluateBenefitForUser (response, new string[] { ServicePlanPrimeBenefit, ServicePlanUnlimitedPhotosTrial, ServicePlanUnlimitedPhotos, ServicePlanUnlimitedEverythingTrial, ServicePlanUnlimitedEverything });
		}
		#endregion GetQuota

		#region IsValidAccount
		/// <summary>
		/// Determines whether this instance is valid account the specified cancellationTokenNullable.
		/// </summary>
		/// <returns><c>true</c> if this instance is valid account the specified cancellationTokenNullable; otherwise, <c>false</c>.</returns>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		public async Task<bool> IsValidAccount (CancellationToken? cancellationTokenNullable = null) {
			// A null argument falls back to the token given to the constructor, so callers can
			// cancel either per call or for the whole service.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			// Once a result is stored, later calls return it without a request, even if the
			// account has since changed.
			if (_accountValidator.Task.IsCompleted) {
				return await _accountValidator.Task;
			} else {
				// The account counts as valid when the endpoint lookup succeeds or is rate
				// limited.
				CDSResponse<CDSGetEndpointResponse> connectorResponse = await GetEndpoint (_httpClientProvider, cancellationToken);
				
				_log.Event (LogEvents.AccountValidation, "Is Valid CDS Response: " + connectorResponse.ToString());
				// If the URL isn't successful, then the user isn't logged in properly/has the right permissions.
				if (connectorResponse.Status == RequestStatus.Success || connectorResponse.Status == RequestStatus.Throttle) {
					_log.Event (LogEvents.AccountValidation, "Is Valid Account Response: Success!");
					// TrySetResult rather than SetResult because two overlapping calls can both
					// reach this point; the first stored value wins and the second does not throw.
					_accountValidator.TrySetResult (true);
				} else {
					_log.Event (LogEvents.AccountValidation, "Is Valid Account Response: Failed!");
					_accountValidator.TrySetResult (false);
				}

			}
			// Awaits the stored task rather than the local outcome, so an overlapping caller that
			// lost the race returns the same answer as the winner.
			return await _accountValidator.Task;
		}
		#endregion IsValidAccount

		#region IsPrimeAvailableForRegion 
		/// <summary>
		/// Checks the available benefits and determines if prime is available for a user's region
		///  explicitly referenced.
		/// </summary>
		/// <returns></returns>
		public bool IsPrimeAvailableForRegion (CDSGetAvailableBenefitsResponse response) {
			// A null response or a null benefits list yields false instead of throwing; otherwise
			// any one entry equal to ServicePlanPrimeBenefit is enough.
			return (response != null && response.benefits != null && response.benefits.Any(b=>(b.benefit == ServicePlanPrimeBenefit)));
		}
		#endregion IsPrimeAvailableForRegion 

	}
}
