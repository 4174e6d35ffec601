namespace SolraBex.Services
{
    /// <summary>
    /// Base of the service replies: the status a call ended with.
    /// </summary>
    public class ServiceResponse
    {
        public ServiceResponse()
        {
        }

        public ServiceResponse(RequestStatus statusCode)
        {
            StatusCode = statusCode;
        }

        public RequestStatus StatusCode { get; set; }
    }
}
