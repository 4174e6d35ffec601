/*
 * Supplies the resolved service endpoint as a remote configuration value. It starts from the
 * initial endpoint setting and replaces it once the account service reports one.
 * RefreshEndpointAsync fetches endpoints, creates an account when the service says the customer
 * does not exist, stores the new endpoint and then invokes UpdateConfiguration; GetValue hands out
 * that stored value. SetCustomerId separately copies the account's customer id into UserInfo.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Services.Account;
using SolraBex.Services;
using SolraBex.Diagnostics.Metrics;
using Newtonsoft.Json.Linq;
using Platform.Diagnostics;
using Platform.Storage;

namespace SolraBex.Configuration.Sources
{
    public class ADriveConfigurationSource : ConfigurationSource
    {
        private readonly SolraBex.Services.Account.ADriveAccountService _accountService;

        public ADriveConfigurationSource(string name, SolraBex.Services.Account.ADriveAccountService accountService)
            : base(name, ConfigurableOption.Remote)
        {
            _accountService = accountService.IsNotNull("AccountService");
            _endpointValue = new ConfigurationValue(this, Items.ADriveConfiguration.InitialEndpoint.Value);
        }

        /// <summary>
        /// Re-entrancy flag for RefreshEndpointAsync: 0 means idle and 1 means running. It is
        /// switched with Interlocked so two callers cannot both start a refresh.
        /// </summary>
        private int _isRunning = 0;
        private ConfigurationValue _endpointValue;

        public override Action UpdateConfiguration
        {
            get;
            set;
        }

        public async Task SetCustomerId(CancellationToken cancellationToken)
        {
            var response = await _accountService.GetAccountDetailsAsync(cancellationToken);
            // On any status other than Success, CustomerID keeps its previous value, which is
            // initially the UNKNOWN_CUSTOMER placeholder.
            if (response.StatusCode == RequestStatus.Success)
            {
                Configuration.UserInfo.CustomerID = response.CustomerId;
            }
        }

        public async Task RefreshEndpointAsync(CancellationToken cancellationToken)
        {
            // A refresh that arrives while one is in progress returns at once instead of waiting
            // for it.
            if (Interlocked.CompareExchange(ref _isRunning, 1, 0) == 0)
            {
                try
                {
                    var endpointResponse = await _accountService.GetEndpointsExternalAsync(cancellationToken);
                    // A failed endpoint request leaves the previous endpoint in place and raises
                    // no update.
                    if (endpointResponse.StatusCode == RequestStatus.Success)
                    {
                        if (!endpointResponse.CustomerExists)
                        {
                            var customerResponse = await _accountService.CreateAccountAsync(cancellationToken);
                            if (customerResponse.StatusCode == RequestStatus.Success)
                            {
                                // Nothing
                            }
                        
                            BusinessMetrics.Fire(BusinessMetricEventName.NewUser, String.Empty);
                        }

                        // Save off the endpoint
                        _endpointValue = new ConfigurationValue(this, endpointResponse.Endpoint);

                        if(UpdateConfiguration != null)
                            UpdateConfiguration();
                    }
                }
                finally
                {
                    // Reset in finally so an exception from the service calls cannot leave the
                    // flag stuck at 1, which would turn every later refresh into a no-op.
                    _isRunning = 0;
                }
            }
        }

        public override ConfigurationValue GetValue(IConfigurable item)
        {
            // Only the ResolvedEndpoint key is answered here; every other item gets null.
            if (item.Key.Equals(Items.ADriveConfiguration.ResolvedEndpoint.Key))
            {
                return _endpointValue;
            }
            return null;
        }
    }
}
