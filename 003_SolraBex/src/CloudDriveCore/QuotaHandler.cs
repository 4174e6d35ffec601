using SolraBex.Services.CDS;

namespace CloudDriveCore
{
    /// <summary>
    /// Reads the quota reply: nothing left is Over, less than NearQuotaFraction of the quota left
    /// is Near, a reply without a quota is Unknown.
    /// </summary>
    public class QuotaHandler : IQuotaHandler
    {
        public const double NearQuotaFraction = 0.1;

        public AccountQuotaStates HandleQuotaResponse(CDSGetQuotaResponse quotaResponse)
        {
            if (quotaResponse == null || quotaResponse.quota <= 0)
            {
                return AccountQuotaStates.Unknown;
            }

            if (quotaResponse.available <= 0)
            {
                return AccountQuotaStates.Over;
            }

            return quotaResponse.available < quotaResponse.quota * NearQuotaFraction
                       ? AccountQuotaStates.Near
                       : AccountQuotaStates.Fine;
        }
    }
}
