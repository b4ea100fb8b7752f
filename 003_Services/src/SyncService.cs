/*
 * Runs Active Directory user sync for each directory account that has integration enabled. Each
 * account's stored login and decrypted password become a credential, which is passed with the
 * domain, default OU and saved sync cookie to ActiveDirectorySyncService. The work is synchronous
 * and uses one context that stays open for the whole loop.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Services.ActiveDirectory;
using System.DirectoryServices;
using System.Linq;
using System.Net;

namespace Services
{
    public class SyncService : ISyncService
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        public SyncService(IDbContextFactory<WsmContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        public void SyncDirectoryUsers()
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                // Accounts with ADIntegrated false are never loaded, and the list is fully read
                // before any sync starts.
                var accounts = db.DirectoryAccounts.Where(x => x.ADIntegrated).ToList();
                foreach (var account in accounts)
                {
                    // A failure for one account is logged so the remaining accounts are still
                    // synced.
                    try
                    {
                        var cred = new NetworkCredential(account.Account, account.PasswordDecrypted);
                        var service = new ActiveDirectorySyncService(account.Domain, account.DefaultOu, account.SyncCookie, cred);
                        service.SyncDirectory();
                    }
                    catch (System.Exception ex)
                    {
                        // The logger is built on demand from the same context factory. The message
                        // names only the domain, and the exception carries the details.
                        new LoggingService(_contextFactory).CreateErrorLog("Directory sync failed for domain " + account.Domain, nameof(SyncService), nameof(SyncDirectoryUsers), LoggingSeverity.Error, ex);
                    }
                }
            }
        }
    }
}
