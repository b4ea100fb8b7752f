using Azure.Core;
using Azure.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Graph;
using Services.Interfaces;


namespace Services.Entra
{
    public class GraphAuthProvider : IGraphAuthProvider
    {
        private readonly IConfigurationService _configurationService;
        private readonly IConfiguration _configuration;

        private GraphServiceClient _client;

        public GraphAuthProvider(IConfigurationService configurationService, IConfiguration configuration)
        {
            _configurationService = configurationService;
            _configuration = configuration;
        }

        /// <summary>
        /// The client is built on the first call and cached, so every later call returns the same
        /// instance. Configuration changes after that first call are not picked up. The Graph base
        /// address and the token authority host come from the settings Graph:BaseUrl and
        /// Graph:AuthorityHost (default: the public cloud's); the token is sent to the base
        /// address's host only.
        /// </summary>
        public async Task<GraphServiceClient> GetClientAsync()
        {
            if (_client != null)
                return _client;

            // Get Portal Configuration
            // ========================
            string[] scopes = new[] { "https://graph.microsoft.com/.default" };
            var config = await _configurationService.GetConfiguration();
            string graphBaseUrl = _configuration["Graph:BaseUrl"] ?? "https://graph.microsoft.com/v1.0";
            ClientSecretCredentialOptions options = new ClientSecretCredentialOptions();
            if (_configuration["Graph:AuthorityHost"] is string authorityHost)
            {
                // An authority host unknown to the identity library is not checked against the
                // public cloud's instance list.
                options.AuthorityHost = new Uri(authorityHost);
                options.DisableInstanceDiscovery = true;
            }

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

            _client = new GraphServiceClient(new Microsoft.Graph.Authentication.AzureIdentityAuthenticationProvider(
                credential, new[] { new Uri(graphBaseUrl).Host }, null, true, scopes), graphBaseUrl);

            return _client;
        }
    }
}
