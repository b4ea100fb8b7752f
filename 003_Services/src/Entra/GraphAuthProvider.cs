using Azure.Core;
using Azure.Identity;
using Microsoft.Graph;
using Services.Interfaces;


namespace Services.Entra
{
    public class GraphAuthProvider : IGraphAuthProvider
    {
        private readonly IConfigurationService _configurationService;

        private GraphServiceClient _client;

        public GraphAuthProvider(IConfigurationService configurationService)
        {
            _configurationService = configurationService;
        }

        /// <summary>
        /// The client is built on the first call and cached, so every later call returns the same
        /// instance. Configuration changes after that first call are not picked up.
        /// </summary>
        public async Task<GraphServiceClient> GetClientAsync()
        {
            if (_client != null)
                return _client;

            // Get Portal Configuration
            // ========================
            string[] scopes = new[] { "https://graph.microsoft.com/.default" };
            var config = await _configurationService.GetConfiguration();
            string graphBaseUrl = "https://graph.microsoft.com/v1.0";
            ClientSecretCredentialOptions options = new ClientSecretCredentialOptions();

            // Government endpoints are chosen only when Region contains the lowercase text "gov"
            // and EntraURI is non-empty; EntraURI's value is not otherwise read. Scope, authority
            // host and base URL switch together.
            if (!string.IsNullOrEmpty(config.Region) && config.Region.Contains("gov") && !string.IsNullOrEmpty(config.EntraURI))
            {
                scopes = new[] { "https://graph.microsoft.us/.default" };
                options.AuthorityHost = AzureAuthorityHosts.AzureGovernment;
                graphBaseUrl = "https://graph.microsoft.us/v1.0";


            }

            var credential = new ClientSecretCredential(config.EntraTenantId, config.EntraClientId, config.EntraSecret, options);

            _client = new GraphServiceClient(credential, scopes, graphBaseUrl);

            return _client;
        }
    }
}
