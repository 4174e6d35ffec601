/*
 * Result of a registration: on success it carries both tokens, the customer name and a region;
 * otherwise it holds only a status and the data properties stay null.
 */
namespace SolraBex.Services.Authentication.Panda.Types
{
    public class RegisterResponse : ServiceResponse
    {
        public RegisterResponse(RefreshToken refreshToken, AccessToken accessToken, string customerName, string endpointName) : base(RequestStatus.Success)
        {
            this.RefreshToken = refreshToken;
            this.AccessToken = accessToken;
            this.CustomerName = customerName;
            // Region is filled from the endpointName argument.
            this.Region = endpointName;
        }
        public RegisterResponse(RequestStatus status) : base(status) { }
        public RegisterResponse() : base() { }
        public AccessToken AccessToken { get; private set; }

        public string CustomerName { get; private set; }

        public RefreshToken RefreshToken { get; private set; }

        public string Region { get; private set; }
    }
}
