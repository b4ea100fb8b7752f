/*
 * Builds an S3 client for a stored account. It reads the account's record to settle the region and
 * sets up retries. For an account not flagged as master, the client uses credentials from the core
 * service's role assumption; for a master account, it uses the SDK's default credentials. Each
 * database read opens its own short-lived context from the factory.
 */
using Amazon.S3;
using Microsoft.EntityFrameworkCore;
using Models.Context;
using Services;

namespace Services.AmazonWsm
{
    public class AmazonS3Service : IAmazonS3Service
    {
        private readonly ILoggingService _loggingService;
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly IAmazonCoreService _amazonCoreService;

        public AmazonS3Service(ILoggingService logginService, IDbContextFactory<WsmContext> contextFactory, IAmazonCoreService amazonCoreService)
        {
            _loggingService = logginService;
            _contextFactory = contextFactory;
            _amazonCoreService = amazonCoreService;
        }

        public async Task<AmazonS3Client> GetS3Client(string account, string region)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var accountRecord = db.AWSAccounts.FirstOrDefault(x => x.AccountId == account);
                // If the record's CostBucket is non-empty, the caller's region is replaced by the
                // account's DefaultRegion. Otherwise the passed region stays, so "us-east-1" stays
                // "us-east-1" for an account with no CostBucket.
                if (!string.IsNullOrEmpty(accountRecord.CostBucket))
                {
                    region = accountRecord.DefaultRegion;
                }
            }

            // Each request is retried up to five times, and throttled responses are retried too.
            // The role-based client below reuses this config, so both clients share region and
            // retry settings.
            AmazonS3Config clientConfig = new AmazonS3Config
            {
                MaxErrorRetry = 5,
                RegionEndpoint = Amazon.RegionEndpoint.GetBySystemName(region),
                ThrottleRetries = true
            };
            AmazonS3Client client = new AmazonS3Client(clientConfig);

            // If the lookup or role assumption throws, the error is written to file and
            // rethrown.
            try
            {
                using (var db = _contextFactory.CreateDbContext())
                {
                    // Master accounts skip role assumption and fall through to return the client
                    // built above.
                    if (!db.AWSAccounts.FirstOrDefault(x => x.AccountId == account).MasterAccount)
                    {
                        var accountDetails = db.AWSAccounts.FirstOrDefault(x => x.AccountId == account);
                        var child = await _amazonCoreService.AssumeRole(accountDetails.AccountId, accountDetails.RoleToAssum);
                        client = new AmazonS3Client(child, clientConfig);
                        return client;
                    }
                }
            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile("AS1222 Getting S3 client for account " + account + " " + ex.Message + " " + DateTime.Now.ToString());
                throw;
            }
            return client;
        }
    }
}
