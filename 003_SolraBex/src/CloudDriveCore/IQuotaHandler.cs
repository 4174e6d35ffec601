using SolraBex.Services.CDS;

namespace CloudDriveCore
{
    /// <summary>
    /// Describes overall state of an account's quota.
    /// </summary>
    public enum AccountQuotaStates
    {
        /// <summary>
        /// The account's quota state is not known.
        /// </summary>
        Unknown,
        /// <summary>
        /// The account's quota is good
        /// </summary>
        Fine,
        /// <summary>
        /// The account is near being over quota
        /// </summary>
        Near,
        /// <summary>
        /// The account is over quota
        /// </summary>
        Over
    }

    /// <summary>
    /// A service which will interpret a quota response and return the equivilant AccountQuotaStates
    /// </summary>
    public interface IQuotaHandler
    {
        AccountQuotaStates HandleQuotaResponse(CDSGetQuotaResponse quotaResponse);
    }
}
