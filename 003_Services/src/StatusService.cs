/*
 * Checks whether the configured AWS accounts, regions and WorkSpaces directories are reachable and
 * set up. Accounts and regions are read from the database and paired so that every account is
 * combined with every region. For each pair, the account checks call WorkSpaces, S3 and CloudWatch
 * through the client factory. The directory checks list WorkSpaces directories, look for recent
 * rows in the Hours table and try an LDAP bind with the stored Active Directory credentials. Most
 * AWS and LDAP failures become result rows that carry error text, so one failing pair does not
 * stop the others.
 */
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Models.Status;
using Services.ActiveDirectory;
using Services.AmazonWsm;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using DirectoryResponse = Models.Status.DirectoryResponse;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Services
{
    public class StatusService:IStatusService
    {
        private readonly IAmazonClientFactory _amazonClientFactory;
        private readonly IDbContextFactory<WsmContext> _dbContextFactory;
        private readonly ILoggingService _loggingService;

        public StatusService(IAmazonClientFactory amazonClientFactory, IDbContextFactory<WsmContext> dbContextFactory, ILoggingService loggingService)
        {
            _amazonClientFactory = amazonClientFactory;
            _dbContextFactory = dbContextFactory;
            _loggingService = loggingService;
        }

        /// <summary>
        /// Builds the cross product in account-major order; for example, accounts A and B with
        /// regions r1 and r2 give A/r1, A/r2, B/r1, B/r2. If either table is empty, the result is
        /// empty.
        /// </summary>
        public async Task<List<AccountRegionItem>> GetAccountRegions()
        {
            List<AccountRegionItem> response = new List<AccountRegionItem>();
            using (var db = _dbContextFactory.CreateDbContext())
            {
                var accounts = await db.AWSAccounts.OrderBy(x=>x.AccountId).Select(x=>x.AccountId).ToListAsync();
                var regions = await db.Regions.OrderBy(x=>x.SystemName).Select(x=>x.SystemName).ToListAsync();
                foreach(var account in accounts)
                {
                    foreach(var region in regions) {
                        response.Add(new AccountRegionItem()
                        {
                            Account = account,
                            Region = region
                        });
                    }
                }
            }

            return response;
        }

        public async Task<List<DirectoryRegionItem>> GetDirectoryRegions()
        {
            var response = new List<DirectoryRegionItem>();
            List<string> accounts;
            List<string> regions;
            // The context is disposed before any AWS call, so no database connection stays open
            // during the network work.
            using (var db = _dbContextFactory.CreateDbContext())
            {
                accounts = await db.AWSAccounts.OrderBy(x => x.AccountId).Select(x => x.AccountId).ToListAsync();
                regions = await db.Regions.OrderBy(x => x.SystemName).Select(x => x.SystemName).ToListAsync();
            }

            foreach (var account in accounts)
            {
                foreach(var region in regions)
                {
                    // Each account/region pair has its own try, so one failure adds a row with
                    // DirectoryId "Error" and logs it, and then the loop moves on to the next
                    // pair.
                    try
                    {
                        var client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
                        var args = new DescribeWorkspaceDirectoriesRequest();
                        var response2 = client.Paginators.DescribeWorkspaceDirectories(args);
                        if (response2.Directories == null)
                            continue;
                        // Pages are fetched lazily while enumerating. If a later page fails, the
                        // rows already added for this pair stay in the list and are followed by
                        // the "Error" row.
                        await foreach (var dir in response2.Directories)
                        {
                            response.Add(new DirectoryRegionItem()
                            {
                                Account = account,
                                Region = region,
                                DirectoryId = dir.DirectoryId,
                                DirectoryName = dir.DirectoryName
                            });
                        }
                    }catch (Exception ex)
                    {
                        response.Add(new DirectoryRegionItem()
                        {
                            Account = account,
                            Region = region,
                            DirectoryId = "Error",
                            DirectoryName = ""
                        });
                        _loggingService.CreateErrorLog($"Error fetching directory listing for account({account}) and region ({region}) from AWS: {ex.Message}", nameof(StatusService), nameof(GetDirectoryRegions), LoggingSeverity.Error, ex);
                    }

                }
            }

            return response;
        }

        public async Task<List<AccountRegionResponse>> AccountRegionCheck(string account, string region)
        {

            // The three checks start together and run concurrently. Task.WhenAll keeps list order,
            // so the result is always WorkSpaces, S3, CloudWatch, and because each check catches
            // its own exceptions, the await does not throw for AWS errors.
            var tasks = new List<Task<AccountRegionResponse>>
            {
                TestServiceAccess(account, region, "WorkSpaces", TestWorkSpacesAccess),
                TestServiceAccess(account, region, "S3", TestS3Access),
                TestServiceAccess(account, region, "CloudWatch", TestCloudWatchAccess)
            };

            return (await Task.WhenAll(tasks)).ToList();
        }
        /// <summary>
        /// Account, region and directoryName are only copied into the response; directoryId alone
        /// drives the database lookups and the credential test.
        /// </summary>
        public async Task<DirectoryResponse> DirectoryRegionCheck(string account, string region, string directoryId, string directoryName)
        {
            var response = new DirectoryResponse();
            DirectoryAccount? directoryAccount;
            using (var db = _dbContextFactory.CreateDbContext())
            {
                // Takes the first directory account whose DirectoryId matches; when there is none,
                // HasDirectoryAccount is false and the Active Directory test is skipped.
                directoryAccount = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directoryId);
                response.Account = account;
                response.Region = region;
                response.DirectoryId = directoryId;
                response.DirectoryName = directoryName;
                response.HasDirectoryAccount = directoryAccount != null;

                var lastHour = await db.Hours.Where(x => x.Directory == directoryId).OrderByDescending(x => x.DateFetched).FirstOrDefaultAsync();
                if(lastHour != null)
                {
                    // Compares calendar dates only: if today is day 10, a latest fetch on day 7 at
                    // any hour counts as valid, but one on day 6 does not. If there are no Hours
                    // rows, ValidCostOptimiser keeps its default.
                    if (lastHour.DateFetched.Date >= DateTime.Today.Date.AddDays(-3))
                        response.ValidCostOptimiser = true;
                }

                if (response.HasDirectoryAccount == true)
                {
                    // With sync disabled the method returns early with ValidAd null, which marks
                    // "not checked", as opposed to false, which marks a failed bind.
                    if (directoryAccount.ADIntegrated == false)
                    {
                        response.ValidAd = null;
                        response.Error = "Active Directory sync disabled";
                        return response;
                    }

                    // Any exception from the bind marks the configuration invalid, and its details
                    // are discarded.
                    try
                    {
                        await TestCredentialsAsync(directoryAccount.Domain, directoryAccount.Account, directoryAccount.PasswordDecrypted);
                        response.ValidAd = true;
                    }
                    catch
                    {
                        response.ValidAd = false;
                        response.Error = "Invalid Active Directory configuration";
                    }
                }
                
            }
            return response;
        }

        /// <summary>
        /// Starts three checks per pair all at once; for example, 2 accounts and 3 regions give 18
        /// concurrent calls. Results come back in account, region, then WorkSpaces/S3/CloudWatch
        /// order.
        /// </summary>
        public async Task<List<AccountRegionResponse>> AccountsCheck()
        {
            var tasks = new List<Task<AccountRegionResponse>>();
            List<string> accounts;
            List<string> regions;
            using (var db = _dbContextFactory.CreateDbContext())
            {
                 accounts = await db.AWSAccounts.OrderBy(x => x.AccountId).Select(x => x.AccountId).ToListAsync();
                 regions = await db.Regions.OrderBy(x=>x.SystemName).Select(x=>x.SystemName).ToListAsync();
            }

            foreach (var account in accounts)
            {
                foreach (var region in regions)
                {
                    tasks.Add(TestServiceAccess(account, region, "WorkSpaces", TestWorkSpacesAccess));
                    tasks.Add(TestServiceAccess(account, region, "S3", TestS3Access));
                    tasks.Add(TestServiceAccess(account, region, "CloudWatch", TestCloudWatchAccess));
                }
            }
            return (await Task.WhenAll(tasks)).ToList();
        }

        public async Task<List<DirectoryResponse>> DirectoriesCheck()
        {
            var awsDirectories = new List<DirectoryResponse>();
            List<string> accounts;
            List<string> regions;
            List<DirectoryAccount> directoryAccounts;
            using (var db = _dbContextFactory.CreateDbContext())
            {
                accounts = await db.AWSAccounts.OrderBy(x => x.AccountId).Select(x => x.AccountId).ToListAsync();
                regions = await db.Regions.OrderBy(x => x.SystemName).Select(x => x.SystemName).ToListAsync();
                // Directory accounts are loaded once into memory so that each listed directory can
                // be matched without another query.
                directoryAccounts = await db.DirectoryAccounts.ToListAsync();
            }

            foreach (var account in accounts)
            {
                foreach (var region in regions)
                {
                    try
                    {
                        var workSpacesClient = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
                        var describeWorkspaceDirectoriesRequest = new DescribeWorkspaceDirectoriesRequest();
                        var paginator = workSpacesClient.Paginators.DescribeWorkspaceDirectories(describeWorkspaceDirectoriesRequest);
                        if (paginator.Directories == null)
                            continue;
                        await foreach (var directory in paginator.Directories)
                        {
                            // Directories whose ID starts with "wsd-" are left out of the result
                            // entirely.
                            if (directory.DirectoryId.StartsWith("wsd-"))
                                continue;

                            // HasDirectoryAccount is true when any stored directory account has
                            // this DirectoryId.
                            var directoryResponse = new DirectoryResponse()
                            {
                                Account = account,
                                Region = region,
                                DirectoryName = directory.DirectoryName,
                                DirectoryId = directory.DirectoryId,
                                HasDirectoryAccount = directoryAccounts.Any(x => x.DirectoryId == directory.DirectoryId)
                            };

                            awsDirectories.Add(directoryResponse);
                        }

                        // A second context is opened for the Hours lookups and disposed when this
                        // pair's try block ends.
                        using var db2 = _dbContextFactory.CreateDbContext();

                        foreach (var directory in awsDirectories)
                        {
                            var lastHour = await db2.Hours.Where(x => x.Directory == directory.DirectoryId).OrderByDescending(x => x.DateFetched).FirstOrDefaultAsync();
                            if (lastHour != null)
                            {
                                // Uses the same three-day calendar-date rule as
                                // DirectoryRegionCheck to set ValidCostOptimiser.
                                if (lastHour.DateFetched.Date >= DateTime.Today.Date.AddDays(-3))
                                    directory.ValidCostOptimiser = true;
                            }

                            if (directory.HasDirectoryAccount == true)
                            {
                                // First always finds a match here, because HasDirectoryAccount
                                // came from Any with the same predicate.
                                var da = directoryAccounts.First(x => x.DirectoryId == directory.DirectoryId);
                                if (da.ADIntegrated == false)
                                {
                                    directory.ValidAd = null;
                                    directory.Error = "Active Directory sync disabled";
                                    // This skips only the credential test for this directory; the
                                    // loop carries on with the next directory.
                                    continue;
                                }
                                try
                                {
                                    await TestCredentialsAsync(da.Domain, da.Account, da.PasswordDecrypted);
                                    directory.ValidAd = true;
                                }
                                catch
                                {
                                    directory.ValidAd = false;
                                    directory.Error = "Invalid Active Directory configuration";
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure anywhere in this pair's listing or checks adds one row that
                        // holds only the account, region and exception message, with no directory
                        // ID.
                        var directoryResponse = new DirectoryResponse()
                        {
                            Account = account,
                            Region = region,
                            Error = ex.Message
                        };

                        awsDirectories.Add(directoryResponse);
                    }
                }
            }
            return awsDirectories;
        }

        /// <summary>
        /// Runs the synchronous LDAP bind on a thread-pool thread so that callers can await it.
        /// Invalid credentials or an unreachable server surface as exceptions, and both callers
        /// treat any exception as an invalid configuration.
        /// </summary>
        public static async Task TestCredentialsAsync(string domain, string username, string password, int timeoutSeconds = 5)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            await Task.Run(() =>
            {
                // The domain string is used both as the LDAP server identifier and as the
                // credential's domain, with Negotiate authentication.
                using var connection = new LdapConnection(domain);
                var credential = new NetworkCredential(username, password, domain);
                connection.Credential = credential;
                connection.AuthType = AuthType.Negotiate;

                // This will throw an exception if credentials are invalid
                connection.Bind();
            }, cts.Token);
        }

        /// <summary>
        /// Wraps one service probe so that it never throws. The response starts as invalid with an
        /// empty Error. An exception fills Error with its message and leaves Valid false, while a
        /// probe that returns false without throwing gives Valid false with an empty Error.
        /// </summary>
        private async Task<AccountRegionResponse> TestServiceAccess(string account, string region, string serviceName, Func<string, string, Task<bool>> testFunction)
        {
            var response = new AccountRegionResponse
            {
                Account = account,
                Region = region,
                Check = serviceName,
                Valid = false,
                Error = string.Empty
            };

            try
            {
                response.Valid = await testFunction(account, region);
            }
            catch (Exception ex)
            {
                response.Error = ex.Message;
            }

            return response;
        }

        private async Task<bool> TestWorkSpacesAccess(string account, string region)
        {
            var request = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
            // Limit 1 keeps the probe small; only an HTTP 200 status counts as access.
            return (await request.DescribeWorkspacesAsync(new DescribeWorkspacesRequest
            {
                Limit = 1
            })).HttpStatusCode == HttpStatusCode.OK;
        }

        private async Task<bool> TestS3Access(string account, string region)
        {
            var request = await _amazonClientFactory.CreateS3Client(account, region);
            // Listing buckets serves as the S3 probe, with success defined as an HTTP 200 status.
            return (await request.ListBucketsAsync()).HttpStatusCode == HttpStatusCode.OK;
        }

        private async Task<bool> TestCloudWatchAccess(string account, string region)
        {
            var request = await _amazonClientFactory.CreateCloudWatchClient(account, region);
            // An unfiltered ListMetrics request is the CloudWatch probe; only an HTTP 200 status
            // counts.
            return (await request.ListMetricsAsync(new Amazon.CloudWatch.Model.ListMetricsRequest())).HttpStatusCode == HttpStatusCode.OK;
        }
    }
}
