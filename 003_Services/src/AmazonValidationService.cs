using System.Net.Http.Headers;
using System.Text.Json;
using Amazon.SecretsManager;
using Amazon.SecretsManager.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;

namespace Services
{
    /// <summary>
    /// Yes-or-no checks made before a bundle migration or a termination. The live litigation hold
    /// check asks the hold service named by the Secrets Manager secret in
    /// CustomSettings.LitigationHoldSecret; because a wrong "no" would let a held WorkSpace be
    /// terminated, any failure to get an answer counts as on hold (and is logged).
    /// </summary>
    public class AmazonValidationService(
        IDbContextFactory<WsmContext> contextFactory,
        ILoggingService loggingService) : IAmazonValidationService
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory = contextFactory;
        private readonly ILoggingService _loggingService = loggingService;

        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Valid when every selected WorkSpace (by DirectoryWorkspaceId) can be migrated to the
        /// bundle: the bundle is held for the WorkSpace's own account and region. No selection,
        /// no bundle or an id that is not stored is not valid.
        /// </summary>
        public async Task<bool> CheckBundleMigrationValid(List<int> workspaceIds, string newBundle)
        {
            if (workspaceIds == null || workspaceIds.Count == 0 || string.IsNullOrWhiteSpace(newBundle)) return false;

            try
            {
                await using var db = _contextFactory.CreateDbContext();
                var ids = workspaceIds.Distinct().ToList();
                var workspaces = await db.DirectoryWorkspaces.AsNoTracking()
                    .Where(x => ids.Contains(x.DirectoryWorkspaceId))
                    .Select(x => new { x.Account, x.Region })
                    .ToListAsync();
                if (workspaces.Count != ids.Count) return false;

                var bundlePlaces = await db.Bundles.AsNoTracking()
                    .Where(x => x.BundleId == newBundle)
                    .Select(x => new { x.AccountId, x.Region })
                    .ToListAsync();

                return workspaces.All(w => bundlePlaces.Any(b => b.AccountId == w.Account && b.Region == w.Region));
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog($"Bundle migration check for {newBundle} failed: {e.Message}", nameof(AmazonValidationService), nameof(CheckBundleMigrationValid), LoggingSeverity.Error, e);
                return false;
            }
        }

        /// <summary>
        /// Asks the hold service whether the user (domain prefix removed) is on litigation hold:
        /// a bearer token from the secret's token endpoint, then GET HoldCheckUrl?username=…,
        /// whose JSON answer carries LitigationHold. No secret configured means no hold service,
        /// so false.
        /// </summary>
        public async Task<bool> CheckForLitigationHold(string username)
        {
            if (string.IsNullOrWhiteSpace(username)) return false;

            string secretName;
            await using (var db = _contextFactory.CreateDbContext())
            {
                secretName = (await db.CustomSettings.AsNoTracking().FirstOrDefaultAsync())?.LitigationHoldSecret;
            }

            if (string.IsNullOrWhiteSpace(secretName)) return false;

            var samAccount = username.Substring(username.LastIndexOf('\\') + 1);
            try
            {
                var credentials = await GetLitigationSecret(secretName);
                using var client = new HttpClient();

                using var tokenResponse = await client.PostAsync(credentials.TokenUrl, new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "grant_type", string.IsNullOrEmpty(credentials.GrantType) ? "client_credentials" : credentials.GrantType },
                    { "client_id", credentials.ClientId ?? string.Empty },
                    { "client_secret", credentials.ClientSecret ?? string.Empty }
                }));
                tokenResponse.EnsureSuccessStatusCode();
                var token = JsonSerializer.Deserialize<TokenResponse>(await tokenResponse.Content.ReadAsStringAsync(), JsonOptions);

                var separator = credentials.HoldCheckUrl.Contains('?') ? "&" : "?";
                using var request = new HttpRequestMessage(HttpMethod.Get, $"{credentials.HoldCheckUrl}{separator}username={Uri.EscapeDataString(samAccount)}");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token?.access_token);
                using var response = await client.SendAsync(request);
                response.EnsureSuccessStatusCode();

                using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var hold = answer.RootElement.EnumerateObject()
                    .FirstOrDefault(p => string.Equals(p.Name, "LitigationHold", StringComparison.OrdinalIgnoreCase));
                if (hold.Value.ValueKind is JsonValueKind.True or JsonValueKind.False) return hold.Value.GetBoolean();

                throw new InvalidOperationException("The hold service's answer has no LitigationHold value.");
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog($"Litigation hold check for {username} failed, treated as on hold: {e.Message}", nameof(AmazonValidationService), nameof(CheckForLitigationHold), LoggingSeverity.Error, e);
                return true;
            }
        }

        /// <summary>
        /// The hold status that the termination paths use for one WorkSpace: nothing is held while
        /// litigation hold is switched off; with the daily check on the live answer for its user
        /// decides, otherwise the stored flag. An unknown WorkSpace is not held.
        /// </summary>
        public async Task<bool> CheckWorkSpaceForLitigationHold(string workSpaceId)
        {
            DirectoryWorkspace workspace;
            CustomSettings settings;
            await using (var db = _contextFactory.CreateDbContext())
            {
                settings = await db.CustomSettings.AsNoTracking().FirstOrDefaultAsync();
                workspace = await db.DirectoryWorkspaces.AsNoTracking().FirstOrDefaultAsync(x => x.WorkSpId == workSpaceId);
            }

            if (settings == null || !settings.EnableLitigationHold || workspace == null) return false;

            return settings.EnableLitigationHoldDailyCheck
                ? await CheckForLitigationHold(workspace.Username)
                : workspace.LitigationHold;
        }

        private async Task<LitigationCredentials> GetLitigationSecret(string secretName)
        {
            using var client = new AmazonSecretsManagerClient();
            var response = await client.GetSecretValueAsync(new GetSecretValueRequest
            {
                SecretId = secretName,
                VersionStage = "AWSCURRENT"
            });
            return JsonSerializer.Deserialize<LitigationCredentials>(response.SecretString, JsonOptions);
        }
    }
}
