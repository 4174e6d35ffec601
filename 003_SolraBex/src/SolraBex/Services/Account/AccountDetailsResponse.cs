/*
 * Service response that carries a customer id for an account.
 */
namespace SolraBex.Services.Account
{
    public class AccountDetailsResponse : ServiceResponse
    {
        public AccountDetailsResponse()
        {
        }

        public string CustomerId { get; set; }
    }
}
