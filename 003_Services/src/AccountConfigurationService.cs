/*
 * Reads AWS account and portal settings from the WSM database, creating a short-lived context from
 * the factory for each call so no context is shared between methods. GetAccountConfiguration flags
 * the master account and, for any other account, assumes its role through the core service to
 * obtain session credentials.
 */
using Amazon.Runtime;
using Models.Context;
using Microsoft.EntityFrameworkCore;
using Services.AmazonWsm;
using Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Services
{
    public class AccountConfigurationService : IAccountConfigurationService
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly IAmazonCoreService _amazonCoreService;

        public AccountConfigurationService(
            IDbContextFactory<WsmContext> contextFactory,
            IAmazonCoreService amazonCoreService)
        {
            _contextFactory = contextFactory;
            _amazonCoreService = amazonCoreService;
        }

        /// <summary>
        /// Throws ArgumentException for an unknown id, returns true with null credentials for the
        /// master account, and otherwise returns false with the assumed-role credentials.
        /// </summary>
        public async Task<(bool mcaEnabled, AWSCredentials awsCrededentials)> GetAccountConfiguration(string accountId)
        {
            using var db = _contextFactory.CreateDbContext();
            var account = await db.AWSAccounts
                .FirstOrDefaultAsync(x => x.AccountId == accountId);

            if (account == null)
            {
                throw new ArgumentException("Account not found");
            }

            if (account.MasterAccount)
                return (true, null);  // isMasterAccountFlag, No credentials needed for master account

            var sessionCreds = await _amazonCoreService.AssumeRole(account.AccountId, account.RoleToAssum);
            return (false, sessionCreds);
        }

        public async Task<Models.AWSAccount> GetAwsMasterAccountAsync()
        {
            using var db = _contextFactory.CreateDbContext();
            // If several rows are flagged as master, the first row the query returns is used.
            var masterAccount = await db.AWSAccounts.FirstOrDefaultAsync(x => x.MasterAccount);
            if (masterAccount == null)
            {
                throw new InvalidOperationException("Master account not found");
            }

            return masterAccount;
        }

        public async Task<int> GetApiDelayMs()
        {
            using var db = _contextFactory.CreateDbContext();
            var result = await db.PortalConfiguration.Select(x => x.APIDelay).FirstOrDefaultAsync();
            // Falls back to 1000 ms when no configuration row exists or its APIDelay is null.
            return result ?? 1000;
        }
    }
}
