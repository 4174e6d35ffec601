/*
 * Service response telling whether a customer exists and the endpoint URI that goes with it.
 */
using System;

namespace SolraBex.Services.Account
{
    public class EndpointResponse : ServiceResponse
    {
        public EndpointResponse()
        {
        }

        public bool CustomerExists { get; set; }

        public Uri Endpoint { get; set; }
    }
}
