/*
 * Declares asynchronous CDS queries for the file total, available benefits, quota and usage, each
 * result wrapped in a CDSResponse, and exposes the underlying CDSService.
 */
using SolraBex.Services.CDS;
using System.Threading;
using System.Threading.Tasks;

namespace SolraBex.Services.Storage.CDS
{
    public interface ICDSStorageService
    {
        /// <summary>
        /// The token is nullable and defaults to null, so callers may omit it on every query in
        /// this interface.
        /// </summary>
        Task<CDSResponse<long>> GetFileTotalAsync(CancellationToken? cancellationTokenNullable = null);
        Task<CDSResponse<CDSGetAvailableBenefitsResponse>> GetAvailableBenefitsAsync(CancellationToken? cancellationTokenNullable = null);
        Task<CDSResponse<CDSGetQuotaResponse>> GetQuotaAsync(CancellationToken? cancellationTokenNullable = null);
        Task<CDSResponse<CDSGetUsageResponse>> GetUsageAsync(CancellationToken? cancellationTokenNullable = null);
        CDSService Service { get; }
    }
}
