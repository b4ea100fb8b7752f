/*
 * Reads and updates Active Directory data (users, groups, computers, alternate emails, orphan
 * status) for the directories stored in the portal database, and builds AWS KMS clients for
 * listing key aliases. Most methods open a short-lived WsmContext from the factory and read
 * PortalConfiguration to choose AD credentials. When Forest is set, the credentials come from the
 * directory's own DirectoryAccount row; otherwise from the portal-wide service account. They then
 * query AD through AccountManagement principals, DirectorySearcher or a raw LdapConnection, and
 * map results onto DTOs or write them back into DirectoryWorkspaces and Users rows. Errors are
 * mostly logged to both the file log and ILoggingService and turned into null, empty or default
 * results; GetKMSClient rethrows.
 */
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using Amazon.KeyManagementService.Model;
using Amazon.KeyManagementService;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.AD;
using Models.Context;
using Models.Dto;
using Services.AmazonWsm;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Net;

namespace Services;

/// <summary>
/// Public methods implement IActiveDirectoryService. The only state is the three injected
/// dependencies, which are assigned only in the constructor, so no AD connection or database
/// context lives between calls.
/// </summary>
public class ActiveDirectoryService : IActiveDirectoryService
{
    /// <summary>
    /// Used for file logging, for assuming a role in non-master accounts, and for computing
    /// password expiry from a raw directory entry.
    /// </summary>
    private IAmazonCoreService _amazonCoreService;
    /// <summary>
    /// A factory rather than one context. Methods that need the database either create and dispose
    /// their own WsmContext or work on one passed in by the caller.
    /// </summary>
    private IDbContextFactory<WsmContext> _contextFactory;
    private ILoggingService _loggingService;

    public ActiveDirectoryService(IDbContextFactory<WsmContext> dbContextFactory, IAmazonCoreService amazonCoreService, ILoggingService loggingService)
    {
        _contextFactory = dbContextFactory;
        _amazonCoreService = amazonCoreService;
        _loggingService = loggingService;
    }

    /// <summary>
    /// Walks every AD-integrated AWS account and each of its directories, and stamps AD computer
    /// descriptions through DirectoryComputers using one shared context. Returns false only when
    /// reading the accounts or directories throws. DirectoryComputers catches and logs its own
    /// errors, so a failure inside it still ends in true.
    /// </summary>
    public bool AdWorkSpaceDescription()
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            // Materialised with ToList so the nested queries on the same context don't run while
            // this result set is still being read.
            var awsAccounts = db.AWSAccounts.Where(x => x.ADIntegrated).ToList();

            foreach (var account in awsAccounts)
            {
                var directories = db.Directories.Where(x => x.AccountId == account.AccountId).ToList();
                foreach (var directory in directories)
                {
                    DirectoryComputers(directory.DirectoryId, db);
                }

            }
        }
        catch (Exception e)
        {
            _loggingService.CreateErrorLog(e.Message, "ActiveDirectoryService", "AdWorkSpaceDescription", LoggingSeverity.Error, e, LogSource.Portal);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns every AD user entry of the directory keyed by sAMAccountName. The dictionary is
    /// empty when the owning AWS account is not AD-integrated, and the result is null if anything
    /// throws, such as a missing PortalConfiguration row or a failed bind. Uses the caller's
    /// context and never saves.
    /// </summary>
    public Dictionary<string, UserPrincipalDto> FetchDirectoryUsers(WsmContext db, string directoryId)
    {
        try
        {
            var portalConfig = db.PortalConfiguration.FirstOrDefault();
            var dir = db.Directories.FirstOrDefault(x => x.DirectoryId == directoryId);
            // An unknown directoryId leaves dir null, and an unknown account leaves the lookup
            // null; either throws here, lands in the catch and makes the method return null.
            var isAccount = db.AWSAccounts.FirstOrDefault(x => x.AccountId == dir.AccountId).ADIntegrated;
            var users = new Dictionary<string, UserPrincipalDto>();


            // PreferredDomain only feeds the log message; the LDAP path below is built from the
            // directory's own name.
            var domainName = portalConfig.PreferredDomain;
            _amazonCoreService.WriteToFile($@"AS196 Fetching Users From AD at {domainName} " + DateTime.Now);


            // forest

            var password = portalConfig.ADPwdDecrypted;
            var userAccount = portalConfig.ADUser;

            // In forest mode both the account and the password come from the directory's
            // DirectoryAccount row. If that row is missing, both become null before the binds
            // below.
            if (portalConfig.Forest)
            {
                var dirAccount = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directoryId);
                var netbios = dirAccount?.NetBios;
                password = dirAccount?.PasswordDecrypted;
                userAccount = dirAccount?.Account;

            }
            else
            {
                var netbios = portalConfig.NetBiosName;
            }



            // Accounts that are not AD-integrated skip the search entirely, so the caller gets an
            // empty dictionary rather than null.
            if (isAccount)
            {
                using (PrincipalContext pctx = new PrincipalContext(ContextType.Domain, dir.DirectoryName, userAccount, password))
                {
                    // The LDAP path names only the directory's DNS name with no container, so the
                    // search root is the domain itself.
                    using (var entry = new DirectoryEntry("LDAP://" + dir.DirectoryName, userAccount, password))
                    using (var searcher = new DirectorySearcher(entry))
                    {
                        searcher.Filter = "(objectClass=user)";
                        // A non-zero PageSize turns on paged results, so the full result set is
                        // returned across pages instead of stopping at the server's size limit.
                        searcher.PageSize = 1000;
                        // Only these attributes are fetched; reading any other property from a
                        // result gives an empty collection.
                        searcher.PropertiesToLoad.Add("sAMAccountName");
                        searcher.PropertiesToLoad.Add("mail");
                        searcher.PropertiesToLoad.Add("givenName");
                        searcher.PropertiesToLoad.Add("sn");
                        searcher.PropertiesToLoad.Add("userAccountControl");

                        // SearchResultCollection holds unmanaged resources, hence the using around
                        // the loop.
                        using (SearchResultCollection results = searcher.FindAll())
                        {
                            foreach (SearchResult resultwq in results)
                            {
                                // Any attribute may be absent on a given entry, so every read
                                // checks Count first and falls back to an empty string.
                                string samAccountName = resultwq.Properties["sAMAccountName"].Count > 0
                                    ? resultwq.Properties["sAMAccountName"][0].ToString()
                                    : string.Empty;

                                // Entries with no sAMAccountName are dropped, because that value
                                // is the dictionary key.
                                if (!string.IsNullOrEmpty(samAccountName))
                                {
                                    string email = resultwq.Properties["mail"].Count > 0 ? resultwq.Properties["mail"][0].ToString() : string.Empty;
                                    string givenName = resultwq.Properties["givenName"].Count > 0 ? resultwq.Properties["givenName"][0].ToString() : string.Empty;
                                    string sn = resultwq.Properties["sn"].Count > 0 ? resultwq.Properties["sn"][0].ToString() : string.Empty;
                                    // userAccountControl bit 0x2 is the account-disabled flag. For
                                    // example, 512 & 2 = 0 gives enabled, while 514 & 2 = 2 gives
                                    // disabled. A missing value counts as 0 and so reads as
                                    // enabled.
                                    bool enabled = ((resultwq.Properties["userAccountControl"].Count > 0 ? (int)resultwq.Properties["userAccountControl"][0] : 0) & 0x2) == 0;

                                    // Create UserPrincipalDto if it does not already exist
                                    users[samAccountName] = new UserPrincipalDto
                                    {
                                        Username = samAccountName,
                                        EmailAddress = email,
                                        GivenName = givenName,
                                        Surname = sn,
                                        Enabled = enabled
                                    };

                                }
                            }
                        }
                    }
                }
            }

            return users;
        }
        catch (Exception e)
        {
            // Logged to both sinks; the method then falls through to the null return below.
            _amazonCoreService.WriteToFile($"AADS170 Unable to fetch AD Users collection Error: {e.Message} {DateTime.Now}");
            _loggingService.CreateErrorLog(e.Message, "AmazonActiveDirectoryService", "FetchDirectoryUsers", LoggingSeverity.Error, e, LogSource.Portal);
        }

        // Reached only from the catch, so callers must treat null (failure) differently from an
        // empty dictionary (no users, or a non-integrated account).
        return null;
    }

    /// <summary>
    /// Looks up one user in the domain chosen by forest mode and maps it to ADUser, with UserName
    /// rebuilt as NETBIOS\sAMAccountName. When CustomSettings asks for it, the method also copies
    /// an alternate email from the configured AD attribute. Any exception returns an empty ADUser
    /// instead of null; that includes the case where no principal matches, because reading
    /// SamAccountName from the null result throws.
    /// </summary>
    public ADUser FindADUser(string searchQuery, string directoryid)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var portalConfig = db.PortalConfiguration.FirstOrDefault();
            var settings = db.CustomSettings.FirstOrDefault();
            string netbios = "";
            string account = "";
            string password = "";
            // In forest mode a missing DirectoryAccount row throws on the next line, and the
            // method returns an empty ADUser.
            if (portalConfig.Forest)
            {
                var directoryAccount = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directoryid);
                account = directoryAccount.Account;
                password = directoryAccount.PasswordDecrypted;
                netbios = directoryAccount.NetBios;
            }
            else
            {
                netbios = portalConfig.NetBiosName;
                account = portalConfig.ADUser;
                password = portalConfig.ADPwdDecrypted;
            }






            // The context targets the NetBIOS domain name, bound with the account and password
            // chosen above.
            var context = new PrincipalContext(ContextType.Domain, netbios, account, password);
            if (searchQuery.Contains("\\"))
            {
                searchQuery = searchQuery.Substring(searchQuery.LastIndexOf("\\") + 1);
            }

            // FindByIdentity tries the value against several identity types, such as
            // sAMAccountName, UPN and SID, and returns null when nothing matches.
            var userdetails = UserPrincipal.FindByIdentity(context, searchQuery);


            // Enabled is nullable on the principal; a null maps to false here.
            var userDto = new ADUser
            {
                UserName = netbios + "\\" + ((Principal)userdetails).SamAccountName,
                DisplayName = ((Principal)userdetails).DisplayName,
                FirstName = userdetails.GivenName,
                LastName = userdetails.Surname,
                Email = userdetails.EmailAddress,
                Enabled = ((AuthenticablePrincipal)userdetails).Enabled ?? false

            };
            // When GetAlterateEmailFromAD is on, an extra attribute named by
            // AlternateEmailAdAttribute is read from the raw directory entry.
            if (settings.GetAlterateEmailFromAD)
            {
                if (!string.IsNullOrEmpty(settings.AlternateEmailAdAttribute))
                {
                    if (userdetails != null)
                    {
                        // GetUnderlyingObject exposes the DirectoryEntry, so attributes that
                        // UserPrincipal does not model can be read by name.
                        var userEntry = (DirectoryEntry)userdetails.GetUnderlyingObject();
                        try
                        {
                            // An absent attribute gives a null Value and leaves AlternativeEmail
                            // unset with a warning. An exception while reading is logged as "not
                            // found" and does not fail the lookup.
                            var alternateEmail = userEntry.Properties[settings.AlternateEmailAdAttribute]?.Value?.ToString();

                            if (!string.IsNullOrEmpty(alternateEmail))
                            {
                                userDto.AlternativeEmail = alternateEmail;

                            }
                            else
                            {
                                _amazonCoreService.WriteToFile("AS214 Alternate email attribute is empty for user " + ((Principal)userdetails).SamAccountName + " " + DateTime.Now.ToString());
                                _loggingService.CreateErrorLog("Alternate email attribute value is empty for user " + ((Principal)userdetails).SamAccountName, "ActiveDirectoryService", "FindADUser", LoggingSeverity.Warning, null, LogSource.Portal);
                            }
                        }
                        catch
                        {
                            _amazonCoreService.WriteToFile("AS228 Alternate email attribute not found for user " + ((Principal)userdetails).SamAccountName + " " + DateTime.Now.ToString());
                            _loggingService.CreateErrorLog("Alternate email attribute not found for user " + ((Principal)userdetails).SamAccountName, "ActiveDirectoryService", "FindADUser", LoggingSeverity.Warning, null, LogSource.Portal);
                        }
                    }
                }
                else if (string.IsNullOrEmpty(settings.AlternateEmailAdAttribute))
                {
                    // Reached when alternate email is switched on but no attribute name is
                    // configured; it is logged at audit level and the user is still returned.
                    _amazonCoreService.WriteToFile("AS226 Alternate email attribute name is not set " + DateTime.Now.ToString());
                    _loggingService.CreateErrorLog("Alternate email attribute is not set in custom settings", "ActiveDirectoryService", "FindADUser", LoggingSeverity.Audit, null, LogSource.Portal);
                }
            }

            if (userDto == null)
            {
                _loggingService.CreateErrorLog($"AutoProvision - Failed to retrieve user details for {((Principal)userdetails).SamAccountName} in directory {directoryid}", "AmazonWorkSpaceProvisioningService", "AutoProvisionWorkSpace", LoggingSeverity.Warning, null, LogSource.Portal);
                _amazonCoreService.WriteToFile($@"ADS 260 Failed to retrieve user details for {((Principal)userdetails).SamAccountName} in directory {directoryid} " + DateTime.Now.ToString());
            }
            else if (userDto != null && string.IsNullOrEmpty(userDto.Email))
            {
                // A user with no email is still returned and only a warning is logged, so callers
                // that need an email must check it themselves.
                _loggingService.CreateErrorLog($"AutoProvision - Failed to retrieve users emails for {userDto.UserName} in directory {directoryid}", "AmazonWorkSpaceProvisioningService", "AutoProvisionWorkSpace", LoggingSeverity.Warning, null, LogSource.Portal);
                _amazonCoreService.WriteToFile($@"AS 6713 Failed to retrieve users email for {userDto.UserName} in directory {directoryid} " + DateTime.Now.ToString());
            }

            return userDto;

        }
        catch
        {
            // Any failure, from a missing configuration row to a failed bind, yields an ADUser
            // with every property at its default.
            return new ADUser { };
        }
    }

    /// <summary>
    /// Query by example: a UserPrincipal with only EmailAddress set acts as the filter, and
    /// PrincipalSearcher returns the first match, or null. The filter principal and the searcher
    /// are disposed on return, while ctx stays with the caller.
    /// </summary>
    public UserPrincipal? FindByEmail(PrincipalContext ctx, string email)
    {
        using var principal = new UserPrincipal(ctx)
        {
            EmailAddress = email
        };

        using var searcher = new PrincipalSearcher(principal);
        return searcher.FindOne() as UserPrincipal;
    }

    /// <summary>
    /// Distinct Domain values of the AD-integrated DirectoryAccounts, filtered and de-duplicated in
    /// the database. No ordering is applied.
    /// </summary>
    public async Task<List<string>> GetDomains()
    {
        using (var db = _contextFactory.CreateDbContext())
            return await db.DirectoryAccounts.Where(x => x.ADIntegrated).Select(x => x.Domain).Distinct().ToListAsync();
    }

    /// <summary>
    /// Name of the forest that the running process's own security context belongs to. Returns null
    /// when that cannot be determined, for example on a host that is not domain-joined, and the
    /// exception is swallowed.
    /// </summary>
    public string GetForest()
    {

        Forest myForest;

        try
        {
            myForest = Forest.GetCurrentForest();
        }
        catch
        {
            myForest = null;
        }
        return myForest?.Name;





    }

    /// <summary>
    /// Returns the direct user members of a group in the given directory, as NETBIOS\sAMAccountName
    /// plus email. Only UserPrincipal members are kept, so computers and nested groups are skipped.
    /// A missing directory account, an unknown group or any error gives an empty list; an error
    /// partway through the iteration keeps the users added so far.
    /// </summary>
    public List<ADUser> GetGroupMembers(string directory, string grp)
    {
        var members = new List<ADUser>();

        using var db = _contextFactory.CreateDbContext();
        try
        {
            var directoryAccount = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directory);
            // A missing credentials row is logged and leaves the list empty.
            if (directoryAccount == null)
            {
                _loggingService.CreateErrorLog($"Error fetching members for group ({grp}) in directory ({directory}): Directory Account missing", "ActiveDirectoryPrincipalService", "GetGroupMembers", LoggingSeverity.Error, null, LogSource.Portal);
            }
            else
            {
                // Binds by the DNS domain name, while the returned usernames use the NetBIOS name
                // from the same row.
                var context = new PrincipalContext(ContextType.Domain, directoryAccount.Domain, directoryAccount.Account, directoryAccount.PasswordDecrypted);
                // Null when the group name matches nothing; the result is then an empty list.
                var groupPrincipal = GroupPrincipal.FindByIdentity(context, grp);

                if (groupPrincipal != null)
                {
                    var groupMembers = groupPrincipal.GetMembers();

                    foreach (var member in groupMembers)
                    {
                        if (member is UserPrincipal userPrincipal)
                        {
                            var adUser = new ADUser
                            {
                                UserName = directoryAccount.NetBios + "\\" + userPrincipal.SamAccountName,
                                Email = userPrincipal.EmailAddress
                            };

                            members.Add(adUser);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _amazonCoreService.WriteToFile("Get Group Members error for " + grp + " " + ex.Message);
            _loggingService.CreateErrorLog($"Error fetching members for group ({grp}) in directory ({directory}): {ex.Message}", "ActiveDirectoryPrincipalService", "GetGroupMembers", LoggingSeverity.Error, ex, LogSource.Portal);
        }

        return members;
    }
    /// <summary>
    /// Builds a KMS client for the region with up to 5 standard-mode retries (SDK v4 has no legacy mode), including throttled
    /// calls. The master account keeps the ambient credentials; other accounts swap in assumed-role
    /// credentials.
    /// </summary>
    public async Task<AmazonKeyManagementServiceClient> GetKMSClient(string account, string region)
    {

        // Built before the database lookup so both the ambient client and the assumed-role client
        // share the same region and retry settings.
        var clientConfig = new AmazonKeyManagementServiceConfig()
        {
            MaxErrorRetry = 5,
            RetryMode = Amazon.Runtime.RequestRetryMode.Standard,
            RegionEndpoint = Amazon.RegionEndpoint.GetBySystemName(region),
            ThrottleRetries = true,

        };

        // Starts with ambient credentials; for a non-master account this client is replaced below.
        var client = new AmazonKeyManagementServiceClient(clientConfig);

        try
        {
            using var db = _contextFactory.CreateDbContext();
            // The account row decides whether a role must be assumed.
            var dirAct = await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == account);
            if (!dirAct.MasterAccount)
            {
                // RoleToAssum is passed with the account ID to obtain temporary credentials, and
                // every call on the new client then uses them.
                var creds = await _amazonCoreService.AssumeRole(dirAct.AccountId, dirAct.RoleToAssum);
                client = new AmazonKeyManagementServiceClient(creds, clientConfig);
            }
        }
        catch (Exception ex)
        {
            // On any failure, including an unknown account ID or a failed role assumption, the
            // error is logged and rethrown.
            _amazonCoreService.WriteToFile("AS1192 Getting KMS Client for account " + account + " " + ex.Message + " " + System.DateTime.Now.ToString());
            _loggingService.CreateErrorLog(ex.Message, "AmazonActiveDirectoryService", "GetKMSClient", LoggingSeverity.Error, ex, LogSource.Portal);
            throw;
        }
        return client;
    }
    /// <summary>
    /// Lists every KMS alias in the account and region, following NextMarker pages until the
    /// response is no longer truncated, then sorts by alias name. Errors, including those rethrown
    /// by GetKMSClient, go only to the file log and return whatever was collected, which may be an
    /// empty list.
    /// </summary>
    public async Task<List<AliasListEntry>> GetKMSKeys(string account, string region)
    {
        var keys = new List<AliasListEntry>();

        try
        {
            var client = await GetKMSClient(account, region);
            var resp = await client.ListAliasesAsync(new ListAliasesRequest());
            keys = resp.Aliases.ToList();

            // Comparing against true ends the loop on false and also when the flag is not set.
            // Each page's NextMarker seeds the next request, so for example three pages take one
            // initial call plus two loop passes.
            while (resp.Truncated == true)
            {
                resp = await client.ListAliasesAsync(new ListAliasesRequest
                {
                    Marker = resp.NextMarker
                });
                keys.AddRange(resp.Aliases.ToList());
            }

        }
        catch (Exception ex)
        {
            _amazonCoreService.WriteToFile("AS1162 Getting KMS Keys for account " + account + " " + ex.Message + " " + System.DateTime.Now.ToString());
        }

        // Sorted by AliasName with the default string comparer, so the order does not depend on
        // the service's page order.
        return keys.OrderBy(x => x.AliasName).ToList();
    }





    /// <summary>
    /// Scans every user in the domain the current process belongs to (Environment.UserDomainName)
    /// with the given credentials. Returns the sAMAccountName of the first user whose email matches
    /// ignoring case. Users with no email are skipped, and the matching happens on the client, so
    /// the cost grows with the number of users in the domain.
    /// </summary>
    public string GetSamAccountNameByEmail(string email, string adUser, string adPassword)
    {
        using (PrincipalContext ctx = new PrincipalContext(ContextType.Domain, Environment.UserDomainName, adUser, adPassword))
        {
            // An empty UserPrincipal as the query filter matches all user principals in the
            // context.
            using (PrincipalSearcher ps = new PrincipalSearcher(new UserPrincipal(ctx)))
            {
                foreach (var p in ps.FindAll())
                {
                    if (p is UserPrincipal user)
                    {
                        if (!string.IsNullOrEmpty(user.EmailAddress))
                        {
                            if (string.Equals(user.EmailAddress, email, StringComparison.OrdinalIgnoreCase))
                            {
                                return user.SamAccountName;
                            }
                        }
                    }
                }
            }
        }
        // Null when no user has the given email.
        return null;
    }

    /// <summary>
    /// Searches the account's domain, rooted at its DefaultOu when one is set, for user entries
    /// that have a mail attribute, optionally narrowed by the search text. Each hit becomes an
    /// ActiveDirectoryUser with a password-expiry string. Bind and search exceptions propagate to
    /// the caller; only the per-user expiry lookup is guarded.
    /// </summary>
    public List<ActiveDirectoryUser> GetUsers(string search, string netBiosName, DirectoryAccount directoryAccount)
    {
        var userList = new List<ActiveDirectoryUser>();
        using var db = _contextFactory.CreateDbContext();
        var settings = db.PortalConfiguration.FirstOrDefault();
        // A missing PortalConfiguration row counts as LDAPS enabled.
        var useLdaps = !(settings?.DisableLDAPs ?? false);
        // 636 and 389 are the standard LDAPS and LDAP ports.
        var ldapPort = useLdaps ? 636 : 389;
        var ldapScheme = "LDAP";
        var domainFqdn = directoryAccount.Domain;
        var defaultOu = directoryAccount.DefaultOu;
        var ldapBasePath = string.IsNullOrWhiteSpace(defaultOu)
            ? $"{ldapScheme}://{domainFqdn}:{ldapPort}"
            : $"{ldapScheme}://{domainFqdn}:{ldapPort}/{defaultOu}";
        // Secure asks for a Kerberos or NTLM bind, and Signing and Sealing ask for signed and
        // encrypted LDAP traffic. These flags apply whether or not SSL is added.
        var authTypes = AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
        if (useLdaps)
        {
            authTypes |= AuthenticationTypes.SecureSocketsLayer;
        }

        using var searchRoot = new DirectoryEntry(ldapBasePath, directoryAccount.Account, directoryAccount.PasswordDecrypted, authTypes);
        using var searcher = new DirectorySearcher(searchRoot);
        // Subtree scope reaches users in every container below the root, not only its direct
        // children.
        searcher.SearchScope = System.DirectoryServices.SearchScope.Subtree;
        searcher.PageSize = 1000;
        searcher.PropertiesToLoad.Add("sAMAccountName");
        searcher.PropertiesToLoad.Add("c");
        searcher.PropertiesToLoad.Add("company");
        searcher.PropertiesToLoad.Add("mail");
        searcher.PropertiesToLoad.Add("usergroup");
        searcher.PropertiesToLoad.Add("displayName");
        searcher.PropertiesToLoad.Add("givenName");
        searcher.PropertiesToLoad.Add("sn");
        searcher.PropertiesToLoad.Add("department");
        searcher.PropertiesToLoad.Add("userAccountControl");

        // anr (ambiguous name resolution) matches the text against AD's set of name attributes.
        // The value is escaped first, so *, (, ), backslash and NUL in the search text are matched
        // literally.
        var nameFilter = string.IsNullOrWhiteSpace(search)
            ? string.Empty
            : "(anr=" + EscapeLdapFilter(search) + ")";
        // Example: search "smi" gives (&(objectClass=user)(mail=*)(anr=smi)); an empty search
        // drops the anr clause and returns every user that has an email.
        searcher.Filter = "(&(objectClass=user)(mail=*)" + nameFilter + ")";

        using var results = searcher.FindAll();
        foreach (SearchResult resultwq in results)
        {
            var userName = GetAdValue(resultwq, "sAMAccountName");
            // GetAdValue returns strings; a missing or non-numeric value leaves status true, which
            // means enabled.
            var uacValue = GetAdValue(resultwq, "userAccountControl");
            var status = true;
            if (int.TryParse(uacValue, out var uac))
            {
                // For example, 66050 (0x10202) has bit 0x2 set, so status is false; 66048
                // (0x10200) does not, so it is true.
                status = (uac & 0x2) == 0;
            }

            // The username prefix is the given NetBIOS name, or the first DNS label of the domain
            // when none is given: corp.example.com becomes corp.
            var subDomain = netBiosName;
            if (string.IsNullOrWhiteSpace(subDomain))
            {
                subDomain = domainFqdn.Split(".")[0];
            }
            // An entry with no sAMAccountName gets an empty UserName rather than a bare prefix.
            var adUser = new ActiveDirectoryUser
            {
                UserName = string.IsNullOrWhiteSpace(userName) ? string.Empty : subDomain + "\\" + userName,
                DisplayName = GetAdValue(resultwq, "displayName"),
                FirstName = GetAdValue(resultwq, "givenName"),
                LastName = GetAdValue(resultwq, "sn"),
                Email = GetAdValue(resultwq, "mail"),
                UserGroup = GetAdValue(resultwq, "usergroup"),
                Company = GetAdValue(resultwq, "company"),
                Department = GetAdValue(resultwq, "department"),
                Country = GetAdValue(resultwq, "c"),
                Status = status
            };
            // The expiry lookup opens another AD connection for each user; if it fails,
            // PasswordExpiry stays unset and the user is still listed.
            try
            {
                adUser.PasswordExpiry = PWExpiryDate(userName, subDomain, directoryAccount);
            }
            catch { }
            userList.Add(adUser);
        }

        return userList;
    }

    /// <summary>
    /// Returns the first value of a property as a string. It gives an empty string when the result
    /// is null, the property is absent or it has no values, and a multi-valued attribute loses all
    /// but its first value.
    /// </summary>
    private static string GetAdValue(SearchResult result, string propertyName)
    {
        if (result == null)
        {
            return string.Empty;
        }

        // Properties?. makes the result nullable, so the check below compares with true.
        var contains = result.Properties?.Contains(propertyName);
        if (contains == true && result.Properties[propertyName].Count > 0)
        {
            return result.Properties[propertyName][0]?.ToString() ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Escapes the five characters that are special in an LDAP filter value as a backslash plus two
    /// hex digits: "a(b)" becomes "a\28b\29". Backslash is replaced first, so the backslashes added
    /// by the later replacements are not escaped again.
    /// </summary>
    private static string EscapeLdapFilter(string value)
    {
        // Null and empty input both give an empty string, which GetUsers never reaches because it
        // checks for blank text first.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value
            .Replace("\\", "\\5c")
            .Replace("*", "\\2a")
            .Replace("(", "\\28")
            .Replace(")", "\\29")
            .Replace("\0", "\\00");
    }

    /// <summary>
    /// Binds to PreferredDomain with the forest account and lists the name attribute of every
    /// domainDNS object under that domain's naming context. Returns an empty list when no
    /// ForestAccount is configured, and also on any error, which is logged.
    /// </summary>
    public async Task<List<string>> OneWayTrustAsync()
    {
        var domains = new List<string>();
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var settings = await db.PortalConfiguration.FirstOrDefaultAsync();
            // A missing PortalConfiguration row also returns here.
            if (settings?.ForestAccount == null)
                return domains;

            string ldapServer = settings.PreferredDomain;
            string username = settings.ForestAccount;
            string password = settings.ForestPasswordDecrypted;
            string domain = settings.PreferredDomain;

            // Negotiate lets the bind use Kerberos or NTLM with the given credential, whose domain
            // part is PreferredDomain.
            using var connection = new LdapConnection(ldapServer)
            {
                Credential = new NetworkCredential(username, password, domain),
                AuthType = AuthType.Negotiate
            };

            // Binding explicitly makes a credential failure surface here, before any search is
            // sent.
            connection.Bind();

            // The base DN is built from the dotted domain: corp.example.com becomes
            // DC=corp,DC=example,DC=com.
            var request = new SearchRequest(
                "DC=" + string.Join(",DC=", domain.Split(".")),
                "(objectClass=domainDNS)",
                System.DirectoryServices.Protocols.SearchScope.Subtree,
                new[] { "name" }
            );

            // The LDAP search itself is synchronous; only the configuration read is awaited.
            var response = (SearchResponse)connection.SendRequest(request);

            foreach (SearchResultEntry entry in response.Entries)
            {
                // Entries with no name value are skipped.
                if (entry.Attributes["name"]?.Count > 0)
                {
                    domains.Add(entry.Attributes["name"][0].ToString());
                }
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog($"Error getting one way trust: {ex.Message}", "ActiveDirectoryService", "OneWayTrustAsync", LoggingSeverity.Error, ex, LogSource.Portal);
        }

        return domains;
    }

    /// <summary>
    /// For every AD-integrated account, finds DirectoryWorkspaces with no AlternateEmail, looks
    /// each user up in AD, and copies the configured attribute through UpdateAlternativeEmail,
    /// which saves at once. Forest mode uses each directory's DirectoryAccount. Otherwise one
    /// portal-wide credential against portal.FQDN covers the whole account. Errors are caught per
    /// workspace, per directory or account, and for the whole run.
    /// </summary>
    public async Task UpdateAlternateEmails()
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var settings = await db.CustomSettings.FirstOrDefaultAsync();
            var portal = await db.PortalConfiguration.FirstOrDefaultAsync();
            // A missing CustomSettings or PortalConfiguration row throws here or below and is only
            // logged by the outermost catch.
            var alternateEmailAttribute = settings.AlternateEmailAdAttribute;
            // Nothing happens when the feature is off or no attribute name is configured.
            if (settings.GetAlterateEmailFromAD && !string.IsNullOrEmpty(alternateEmailAttribute))
            {
                var awsAccounts = await db.AWSAccounts.Where(x => x.ADIntegrated).ToListAsync();
                foreach (var account in awsAccounts)
                {
                    var directories = await db.Directories.Where(x => x.AccountId == account.AccountId).ToListAsync();

                    if (portal.Forest)
                    {
                        foreach (var dir in directories)
                        {
                            // Re-reads the account's ADIntegrated flag from the database before
                            // each directory.
                            if (!db.AWSAccounts.FirstOrDefault(x => x.AccountId == account.AccountId).ADIntegrated)
                                continue;

                            try
                            {
                                // A directory without a credentials row is written to the file log
                                // and skipped.
                                var dirAccount = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == dir.DirectoryId);
                                if (dirAccount != null)
                                {
                                    var context = new PrincipalContext(ContextType.Domain, dirAccount.Domain, dirAccount.Account, dirAccount.PasswordDecrypted);
                                    // Only rows whose AlternateEmail is null or empty are
                                    // selected, so values already filled in are never overwritten
                                    // by this run.
                                    var wsNeedingUpdate = db.DirectoryWorkspaces.Where(x => x.DirectoryId == dir.DirectoryId && string.IsNullOrEmpty(x.AlternateEmail)).ToList();
                                    foreach (var w in wsNeedingUpdate)
                                    {
                                        try
                                        {
                                            // The stored username is trimmed to the part after its
                                            // last backslash before lookup; a null principal makes
                                            // the next line throw into the per-workspace catch.
                                            var userPrincipal = UserPrincipal.FindByIdentity(context, w.Username.Substring(w.Username.LastIndexOf("\\") + 1));
                                            using DirectorySearcher ds = new(userPrincipal.GetUnderlyingObject() as DirectoryEntry);
                                            // The searcher is rooted at the user's own entry, and
                                            // with the default subtree scope it finds that entry
                                            // only when the attribute is present.
                                            ds.PropertiesToLoad.Add(alternateEmailAttribute);
                                            // The presence filter (attribute=*) returns no results
                                            // for users without the attribute, so their rows stay
                                            // empty.
                                            ds.Filter = $"(&({alternateEmailAttribute}=*))";
                                            var results = ds.FindAll();
                                            if (results is not null)
                                            {
                                                foreach (SearchResult resultwq in results)
                                                {
                                                    // The first value of the attribute is used; every
                                                    // returned entry triggers an update, though rooted
                                                    // at one user this is normally a single entry.
                                                    var ae = resultwq.Properties[alternateEmailAttribute][0].ToString();
                                                    if (!string.IsNullOrEmpty(ae))
                                                        await UpdateAlternativeEmail(db, w.Username, ae);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            _loggingService.CreateErrorLog($"Error fetching Alternate Email for {w.Username}", "ActiveDirectoryService", "UpdateAlternateEmailsUpdateAlternateEmails", LoggingSeverity.Error, ex, LogSource.Portal);
                                        }
                                    }
                                }
                                else
                                {
                                    _amazonCoreService.WriteToFile("AS167 directory account missing for directory " + dir.DirectoryId + " " + System.DateTime.Now.ToString());
                                }
                            }
                            catch (Exception ex)
                            {
                                _amazonCoreService.WriteToFile($"AS8300 Get Alternate Email from AD Failed {dir.DirectoryId} {ex.Message}" + System.DateTime.Now.ToString());
                                _loggingService.CreateErrorLog($"Get Alternate Email from AD failed for directory {dir.DirectoryId}: {ex.Message}", "ActiveDirectoryService", "UpdateAlternateEmails", LoggingSeverity.Error, ex, LogSource.Portal);
                            }
                        }
                    }
                    else
                    {
                        PrincipalContext context;
                        // Non-forest mode binds once per account, with the portal-wide service
                        // account against the FQDN.
                        context = new PrincipalContext(ContextType.Domain, portal.FQDN, portal.ADUser, portal.ADPwdDecrypted);
                        try
                        {
                            // Here rows are selected by account rather than by directory, so every
                            // directory of the account is covered in one pass.
                            var wsNeedingUpdate = db.DirectoryWorkspaces.Where(x => x.Account == account.AccountId && string.IsNullOrEmpty(x.AlternateEmail)).ToList();
                            foreach (var w in wsNeedingUpdate)
                            {
                                try
                                {
                                    var userprincipal = UserPrincipal.FindByIdentity(context, w.Username.Substring(w.Username.LastIndexOf("\\") + 1));
                                    using DirectorySearcher ds = new(userprincipal.GetUnderlyingObject() as DirectoryEntry);
                                    ds.PropertiesToLoad.Add(alternateEmailAttribute);
                                    ds.Filter = $"(&({alternateEmailAttribute}=*))";
                                    var results = ds.FindAll();
                                    if (results is not null)
                                    {
                                        foreach (SearchResult resultwq in results)
                                        {
                                            var ae = resultwq.Properties[alternateEmailAttribute][0].ToString();
                                            if (!string.IsNullOrEmpty(ae))
                                                await UpdateAlternativeEmail(db, w.Username, ae);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _loggingService.CreateErrorLog($"Error fetching Alternate Email for {w.Username}", "ActiveDirectoryService", "UpdateAlternateEmailsUpdateAlternateEmails", LoggingSeverity.Error, ex, LogSource.Portal);
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            _amazonCoreService.WriteToFile($"AS8374 Get Alternate Email from AD Failed  {ex.Message}" + System.DateTime.Now.ToString());
                            _loggingService.CreateErrorLog($"Get Alternate Email from AD failed for {ex.Message}", "ActiveDirectoryService", "UpdateAlternateEmails", LoggingSeverity.Error, ex, LogSource.Portal);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog(ex.Message, "ActiveDirectoryService", "UpdateAlternateEmails", LoggingSeverity.Error, ex, LogSource.Portal);
        }
    }

    /// <summary>
    /// Refreshes a workspace entity's email, names and AD-enabled flag from the user's AD entry, in
    /// memory only, so the caller must save. Fields change only when the user is found and has a
    /// non-blank mail. The argument checks throw inside the try, so bad arguments are logged rather
    /// than raised to the caller.
    /// </summary>
    public void UpdateFromADUser(PortalConfiguration settings, DirectoryWorkspace workspace, DirectoryAccount directoryAccount, string directoryName, string username, string directoryId)
    {
        try
        {

            if (directoryAccount == null)
                throw new ArgumentNullException(nameof(directoryAccount), "DirectoryAccount cannot be null.");
            if (workspace == null)
                throw new ArgumentNullException(nameof(workspace), "DirectoryWorkspace cannot be null.");
            if (string.IsNullOrWhiteSpace(username))
                throw new ArgumentException("Username cannot be null or empty.", nameof(username));

            var shortUserName = username.Contains("\\") ? username[(username.LastIndexOf("\\") + 1)..] : username;
            // Here LDAPS needs DisableLDAPs to be explicitly false, so a null settings object
            // means plain LDAP on 389.
            var useLdaps = settings?.DisableLDAPs == false;
            var ldapPosrt = useLdaps ? 636 : 389;
            var ldapScheme = useLdaps ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure;

            // The search root is DefaultOu under the account's domain, bound with the directory
            // account.
            using var entry = new DirectoryEntry($"LDAP://{directoryAccount.Domain}:{ldapPosrt}/{directoryAccount.DefaultOu}", directoryAccount.Account, directoryAccount.PasswordDecrypted, ldapScheme);
            using var searcher = new DirectorySearcher(entry);
            // Matches the one account whose sAMAccountName equals the escaped short name.
            searcher.Filter = $"(sAMAccountName={EscapeLdapFilter(shortUserName)})";
            searcher.PropertiesToLoad.Add("mail");
            searcher.PropertiesToLoad.Add("givenName");
            searcher.PropertiesToLoad.Add("sn");
            searcher.PropertiesToLoad.Add("userAccountControl");

            // FindOne gives null when no account matches, and the workspace is then left
            // unchanged.
            var result = searcher.FindOne();
            if (result != null)
            {
                var email = result.Properties["mail"]?.Count > 0 ? result.Properties["mail"][0]?.ToString() : null;
                // A blank mail leaves every field untouched, including the enabled flag and reboot
                // defaults.
                if (!string.IsNullOrWhiteSpace(email))
                {

                    workspace.Email = email;
                    workspace.GivenName = result.Properties["givenName"]?.Count > 0 ? result.Properties["givenName"][0]?.ToString() : null;
                    workspace.Surname = result.Properties["sn"]?.Count > 0 ? result.Properties["sn"][0]?.ToString() : null;
                    if (result.Properties["userAccountControl"]?.Count > 0 && int.TryParse(result.Properties["userAccountControl"][0].ToString(), out int uac))
                    {
                        // ADEnabled is true unless the 0x2 disable bit is set; an unparsable value
                        // keeps the previous ADEnabled.
                        workspace.ADEnabled = !((uac & 0x0002) == 0x0002);
                    }
                    // Reboot defaults of hour 3 and 03:00 are filled in only when no hour is set,
                    // so an existing schedule is kept.
                    if (!(workspace.Reboothour.HasValue))
                    {
                        workspace.Reboothour = 3;
                        workspace.RebootTime = new TimeSpan(03, 00, 00);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            _amazonCoreService.WriteToFile($"AS8469 Error Updating {username} from AD: {ex.Message} at {timestamp}");
            _loggingService.CreateErrorLog($"Error updating {username} in directory ({directoryId}) from AD: {ex.Message}", "AmazonActiveDirectoryService", "UpdateFromADUser", LoggingSeverity.Error, ex, LogSource.Portal);
        }
    }
    public string GetEmailFromAdUsername(string username)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var settings = db.PortalConfiguration.FirstOrDefault();
            // parts[0] is the text before the first backslash and is used as the LDAP host;
            // without a backslash, the whole username becomes the host.
            var parts = username.Split('\\');
            // As in UpdateFromADUser, a null settings object selects plain LDAP on 389.
            var useLdaps = settings?.DisableLDAPs == false;
            var ldapPort = useLdaps ? 636 : 389;
            var ldapScheme = useLdaps ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure;
            using var root = new DirectoryEntry($"LDAP://{parts[0]}:{ldapPort}/{settings.DefaultUserOU}", settings.ForestAccount, settings.ForestPasswordDecrypted, ldapScheme);
            using var searcher = new DirectorySearcher(root);
            var shortUserName = username.Contains("\\") ? username[(username.LastIndexOf("\\") + 1)..] : username;
            searcher.Filter = $"(sAMAccountName={EscapeLdapFilter(shortUserName)})";
            searcher.PropertiesToLoad.Add("mail");
            var result = searcher.FindOne();
            if (result != null)
            {
                var email = result.Properties["mail"]?.Count > 0 ? result.Properties["mail"][0]?.ToString() : null;
                if (!string.IsNullOrWhiteSpace(email))
                {
                    return email;
                }
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Error fetching Email from AD Username", "ActiveDirectoryService", "GetEmailFromAdUsername", LoggingSeverity.Error, ex, LogSource.Portal);
            return string.Empty;
        }

        return string.Empty;
    }
    /// <summary>
    /// Reconciles every workspace of each AD-integrated account against AD. Rows whose user can no
    /// longer be found are marked ORPHANED with an error message; rows whose user is found get
    /// Orphaned=false and ADEnabled from AD. Non-forest mode checks rows with the portal
    /// credentials, and forest mode groups rows by directory and uses each directory's
    /// DirectoryAccount. Always returns true; username only appears in the start log.
    /// </summary>
    public bool UpdateOrphans(string username)
    {
        _amazonCoreService.WriteToFile("AS6996 Update orphans Starting " + System.DateTime.Now.ToString());
        _loggingService.CreateLog("Update Orphans", "Update Orphans Starting", null, "", username, LoggingSeverity.Info, "AmazonActiveDirectoryService", "UpdateOrphans", LogSource.Portal);
        using var db = _contextFactory.CreateDbContext();
        var awsAccounts = db.AWSAccounts.Where(x => x.ADIntegrated).ToList();
        foreach (var account in awsAccounts)
        {

            var dirWork = db.DirectoryWorkspaces.Where(x => x.Account == account.AccountId).ToList();
            // Rows are reset and saved first, so a row ends up orphaned only if this run finds it
            // missing. Rows skipped after a connection failure stay un-orphaned.
            dirWork.ForEach(x => x.Orphaned = false);
            db.SaveChanges();
            // Account is the same for every row in this pass, so this yields one entry per
            // directory.
            var distinctUserDirs = dirWork.Select(x => new { x.DirectoryId, x.Account }).Distinct().ToList();
            var portalConfig = db.PortalConfiguration.FirstOrDefault();
            if (!portalConfig.Forest)
            {
                try
                {
                    var account_id = portalConfig.ADUser;
                    var password = portalConfig.ADPwdDecrypted;
                    var netbios = portalConfig.NetBiosName;
                    // Cleared on a bad-credential error, so the remaining rows skip AD instead of
                    // repeating a failing bind.
                    var connect = true;

                    foreach (var item in dirWork)
                    {
                        if (connect)
                        {
                            try
                            {
                                // A new PrincipalContext is created for each workspace row.
                                var context = new PrincipalContext(ContextType.Domain, netbios, account_id, password);
                                // The stored username is passed whole, prefix included; a null
                                // result is what marks the row orphaned.
                                var userPrincipal = UserPrincipal.FindByIdentity(context, item.Username);

                                if (userPrincipal == null)
                                {
                                    var dws = db.DirectoryWorkspaces.Find(item.DirectoryWorkspaceId);
                                    dws.ErrorMessage = "Orphaned WorkSpace, refer to Help Section ";
                                    dws.State = "ORPHANED";
                                    dws.Orphaned = true;
                                    dws.ADEnabled = null;
                                    db.SaveChanges();
                                }
                                else
                                {
                                    var dws = db.DirectoryWorkspaces.Find(item.DirectoryWorkspaceId);
                                    dws.Orphaned = false;
                                    dws.ADEnabled = userPrincipal.Enabled;
                                    db.SaveChanges();
                                }

                            }
                            catch (Exception ex)
                            {
                                // An exception whose message contains "not set" is treated like a
                                // missing user. Errors are classified only by substrings of the
                                // exception message.
                                if (ex.Message.Contains("not set"))
                                {
                                    var dws = db.DirectoryWorkspaces.Find(item.DirectoryWorkspaceId);
                                    dws.ErrorMessage = "Orphaned WorkSpace, refer to Help Section ";
                                    dws.State = "ORPHANED";
                                    dws.Orphaned = true;
                                    db.SaveChanges();
                                }
                                if (ex.Message.Contains("The user name or password is incorrect"))
                                {
                                    connect = false;
                                    _loggingService.CreateErrorLog($"Orphan Update - Error Connecting to domain {portalConfig.NetBiosName}: {ex.Message}", "ActiveDirectoryService", "UpdateOrphans", LoggingSeverity.Error, ex, LogSource.Portal);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _amazonCoreService.WriteToFile("AS7078 Error checking Orphans " + ex.Message + System.DateTime.Now.ToString());
                    _loggingService.CreateErrorLog(ex.Message, "AmazonActiveDirectoryService", "GetGroupMembers", LoggingSeverity.Error, ex, LogSource.Portal);

                }
                // Non-forest accounts are finished here, so the forest loop below runs only in
                // forest mode.
                continue;
            }

            // Forest client
            foreach (var userDir in distinctUserDirs)
            {

                try
                {
                    // A missing row makes the Forest branch below throw, and the outer catch logs
                    // it for this directory only.
                    var directoryAccount = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == userDir.DirectoryId);

                    string accountid = portalConfig.ADUser;
                    string adPassword = portalConfig.ADPwdDecrypted;
                    string netbios = portalConfig.NetBiosName;


                    // Always true at this point, because non-forest accounts continued above, so
                    // per-directory credentials always apply.
                    if (portalConfig.Forest)
                    {
                        accountid = directoryAccount.Account;
                        adPassword = directoryAccount.PasswordDecrypted;
                        netbios = directoryAccount.NetBios;
                    }



                    //check for orphans

                    var safeWorkSpaces = dirWork.Where(x => x.DirectoryId == userDir.DirectoryId)
                        .Select(x => new { x.Username, x.DirectoryWorkspaceId })
                        .ToList();
                    // Stays true while checks should go on. A bad password or an unreachable
                    // server sets it false, so the rest of this directory's rows are skipped while
                    // other directories still run.
                    var stop = true;
                    foreach (var work in safeWorkSpaces)
                    {
                        if (stop)
                        {
                            try
                            {
                                var context = new PrincipalContext(ContextType.Domain, netbios, accountid, adPassword);
                                var userPrincipal = UserPrincipal.FindByIdentity(context, work.Username);

                                if (userPrincipal == null)
                                {
                                    var dws = db.DirectoryWorkspaces.Find(work.DirectoryWorkspaceId);
                                    dws.ErrorMessage = "Orphaned WorkSpace, refer to Help Section ";
                                    dws.State = "ORPHANED";
                                    dws.Orphaned = true;
                                    dws.ADEnabled = null;
                                    db.SaveChanges();
                                }
                                else
                                {

                                    var dws = db.DirectoryWorkspaces.Find(work.DirectoryWorkspaceId);
                                    dws.Orphaned = false;
                                    dws.ADEnabled = userPrincipal.Enabled;
                                    db.SaveChanges();
                                }

                            }
                            catch (Exception ex)
                            {
                                // As in the non-forest branch, "not set" marks the row orphaned,
                                // with an extra file and error log.
                                if (ex.Message.Contains("not set"))
                                {
                                    _amazonCoreService.WriteToFile("AS8565 The user name or password is incorrect " + ex.Message + System.DateTime.Now.ToString());
                                    _loggingService.CreateErrorLog("The user name or password is incorrect", "AmazonActiveDirectoryService", "UpdateOrphans", LoggingSeverity.Error, ex, LogSource.Portal);
                                    var dws = db.DirectoryWorkspaces.Find(work.DirectoryWorkspaceId);
                                    dws.ErrorMessage = "Orphaned WorkSpace, refer to Help Section ";
                                    dws.State = "ORPHANED";
                                    dws.Orphaned = true;
                                    db.SaveChanges();
                                }
                                else if (ex.Message.Contains("The user name or password is incorrect"))
                                {
                                    _amazonCoreService.WriteToFile("AS8574 The user name or password is incorrect " + userDir.DirectoryId + System.DateTime.Now.ToString());
                                    stop = false;

                                    _loggingService.CreateErrorLog("The user name or password is incorrect", "AmazonActiveDirectoryService", "UpdateOrphans", LoggingSeverity.Error, ex, LogSource.Portal);
                                    _loggingService.CreateErrorLog($"Orphan Update - Error Connecting to domain {portalConfig.NetBiosName}: {ex.Message}", "ActiveDirectoryService", "UpdateOrphans", LoggingSeverity.Error, ex, LogSource.Portal);
                                }
                                else if (ex.Message.Contains("The server could not be contacted"))
                                {
                                    _amazonCoreService.WriteToFile("AS8588 The server could not be contacted " + userDir.DirectoryId + System.DateTime.Now.ToString());
                                    stop = false;
                                    _loggingService.CreateErrorLog($"Orphan Update - The server could not be contacted ({userDir.DirectoryId}): {ex.Message}", "ActiveDirectoryService", "UpdateOrphans", LoggingSeverity.Error, ex, LogSource.Portal);
                                }
                                else
                                {
                                    _amazonCoreService.WriteToFile("AS8602 The server could not be contacted " + userDir.DirectoryId + System.DateTime.Now.ToString());
                                    _loggingService.CreateErrorLog("AS8588 The server could not be contacted " + userDir.DirectoryId, "AmazonActiveDirectoryService", "UpdateOrphans", LoggingSeverity.Error, ex, LogSource.Portal);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _amazonCoreService.WriteToFile("AS7159 Error checking Orphans " + ex.Message + System.DateTime.Now.ToString());
                    _loggingService.CreateErrorLog("Error checking Orphans", "AmazonActiveDirectoryService", "UpdateOrphans", LoggingSeverity.Error, ex, LogSource.Portal);

                }
            }

        }

        // Reached whether or not individual checks failed.
        _amazonCoreService.WriteToFile("AS7163 Update orphans Completed " + System.DateTime.Now.ToString());
        _loggingService.CreateErrorLog("Update orphans completed", "AmazonActiveDirectoryService", "UpdateOrphans", LoggingSeverity.Info, null, LogSource.Portal);
        return true;
    }

    /// <summary>
    /// Copies a fetched AD user onto the workspace with this username and directory, and onto the
    /// portal user with the same email, then saves once for both. The reboot hour and time are set
    /// to 3 and 03:00 every time, replacing any existing schedule. Either update is skipped when
    /// its row is not found.
    /// </summary>
    public void UpdateWorkspaceUser(WsmContext db, string directoryId, UserPrincipalDto adUser, string username)
    {
        var workspace = db.DirectoryWorkspaces.FirstOrDefault(x => x.Username == username && x.DirectoryId == directoryId);
        if (workspace != null)
        {
            workspace.Email = adUser.EmailAddress;
            workspace.GivenName = adUser.GivenName;
            workspace.Surname = adUser.Surname;
            workspace.ADEnabled = adUser.Enabled;
            workspace.Reboothour = 3;
            workspace.RebootTime = new TimeSpan(03, 00, 00);
        }
        // The portal user is matched by email, not by username; samAccountName receives the DTO's
        // Username, which FetchDirectoryUsers fills with the bare sAMAccountName.
        var portalUser = db.Users.FirstOrDefault(x => x.Email == adUser.EmailAddress);
        if (portalUser != null)
        {
            portalUser.FirstName = adUser.GivenName;
            portalUser.LastName = adUser.Surname;
            portalUser.samAccountName = adUser.Username;


        }
        db.SaveChanges();
    }

    /// <summary>
    /// Writes "WorkSpId - Username" into the Description of each AD computer under the directory's
    /// OU whose name matches a workspace ComputerName, and saves each such computer back to AD.
    /// Does nothing when the directory has no workspaces or its directory or account row is
    /// missing. An error is logged and ends the run for that directory.
    /// </summary>
    private void DirectoryComputers(string directoryId, WsmContext db)
    {
        try
        {
            // Left as an IQueryable, so Any and each FirstOrDefault below run as separate database
            // queries.
            var workspaces = db.DirectoryWorkspaces.Where(x => x.DirectoryId == directoryId);
            var directory = db.Directories.FirstOrDefault(x => x.DirectoryId == directoryId);
            var directoryAccount = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directoryId);

            // The context built next uses directory.DirectoryOU as its container, which limits the
            // search to computers under that OU.
            if (workspaces.Any() && (directory != null && directoryAccount != null))
            {
                // set up domain context
                var ctx = new PrincipalContext(ContextType.Domain, directoryAccount.NetBios, directory.DirectoryOU, directoryAccount.Account, directoryAccount.PasswordDecrypted);

                // An empty ComputerPrincipal used as the QueryFilter matches every computer object
                // in the context's container.
                var computerPrincipal = new ComputerPrincipal(ctx);
                var searcher = new PrincipalSearcher();
                searcher.QueryFilter = computerPrincipal;
                var results = searcher.FindAll();
                foreach (ComputerPrincipal result in results)
                {
                    // One database query per computer found; computers with no matching workspace
                    // are left unchanged.
                    var workspace = workspaces.FirstOrDefault(x => x.ComputerName == result.Name);
                    if (workspace != null)
                    {
                        result.Description = workspace.WorkSpId + " - " + workspace.Username;
                        // Save writes the change back to AD with the directory account's
                        // credentials, which therefore need write access to these computer
                        // objects.
                        result.Save();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog(ex.Message, "ActiveDirectoryService", "DirectoryComputers", LoggingSeverity.Error, ex, LogSource.Portal);
        }
    }


    /// <summary>
    /// Returns the user's password expiry as a long date string in the current culture, or "Never
    /// Expires" when the computed date is at or before a fixed early cutoff. It returns an empty
    /// string when the user is not found, no date can be computed or the computation throws. The
    /// date comes from IAmazonCoreService.GetPasswordExpirationDate on the raw entry. A failure in
    /// FindByIdentity is not caught here and reaches the caller.
    /// </summary>
    private string PWExpiryDate(string username, string searchDomain, DirectoryAccount directoryAccount)
    {
        var setting = directoryAccount;

        // The fallback context uses searchDomain with the process's own credentials; it is
        // replaced whenever a directory account is given.
        var ctx = new PrincipalContext(ContextType.Domain, searchDomain);
        if (setting != null)
        {
            ctx = new PrincipalContext(ContextType.Domain, directoryAccount.Domain, directoryAccount.Account, directoryAccount.PasswordDecrypted);
        }
        var up = UserPrincipal.FindByIdentity(ctx, username);
        var pwExpireDate = "";
        if (up != null)
        {
            try
            {
                var pwExp = up.PasswordNeverExpires;
                var pwdLastSet = up.LastPasswordSet;

                var de = up.GetUnderlyingObject() as DirectoryEntry;
                // The raw DirectoryEntry is handed over, and a null result means no expiry could
                // be computed.
                var pwdExpiry = _amazonCoreService.GetPasswordExpirationDate(de);


                if (pwdExpiry == null)
                {
                    return "";
                }

                pwExpireDate = pwdExpiry.Value.ToLongDateString();
                // Any date at or before the cutoff is shown as "Never Expires" instead of as a
                // date.
                if (pwdExpiry <= DateTime.Parse("1980-01-01"))
                {
                    pwExpireDate = "Never Expires";
                }
            }
            catch (Exception ex)
            {
                // Logged with the username and the result reset to empty, so one user's failure
                // does not stop the listing in GetUsers.
                _loggingService.CreateLog("PWExpiryDate", "PWExpiryDate " + ex.Message, username, "System", username, LoggingSeverity.Error, "ActiveDirectoryService", "PWExpiryDate", LogSource.Portal);
                pwExpireDate = "";
            }
        }
        return pwExpireDate;

    }

    /// <summary>
    /// Sets AlternateEmail on the first workspace whose Username matches and saves immediately.
    /// Username is the only key, so when several rows share a username, only the first one returned
    /// is updated.
    /// </summary>
    private async Task UpdateAlternativeEmail(WsmContext db, string username, string email)
    {
        var workspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.Username == username);
        if (workspace != null)
        {
            workspace.AlternateEmail = email;
            await db.SaveChangesAsync();
        }
    }


    /// <summary>
    /// Checks whether a computer account named computerName exists anywhere in the domain rootDn,
    /// using the credentials of the DirectoryAccount whose Domain equals rootDn. Success=true means
    /// no such computer was found. An existing object gives Success=false, with AlreadyCorrect=true
    /// when its DN ends with ouDn. Missing credentials and any error also give Success=false, and
    /// nothing is created or moved here.
    /// </summary>
    public async Task<EnsureComputerResult> EnsureComputerObjectExistsAsync(
    string rootDn,
    string ouDn,
    string computerName,
    CancellationToken cancellationToken = default)
    {
        var result = new EnsureComputerResult();
        // Default target, overwritten below from PortalConfiguration, where a missing row counts
        // as LDAPS enabled.
        var strTgt = "LDAPS";
        var tmpNetBIOS = string.Empty;
        var tmpDirectoryAccount = string.Empty;
        var tmpDirectoryAccountPassword = string.Empty;

        using (var db = _contextFactory.CreateDbContext())
        {
            var config = await db.PortalConfiguration.FirstOrDefaultAsync();
            var disableLdaps = config?.DisableLDAPs ?? false;
            strTgt = disableLdaps ? "LDAP" : "LDAPS";

            // rootDn must equal a DirectoryAccount's Domain exactly; otherwise the method stops
            // with "Credentials not found".
            var dirAct = await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.Domain == rootDn);
            if (dirAct != null)
            {
                strTgt = disableLdaps ? "LDAP" : "LDAPS";
                rootDn = dirAct.Domain;
                tmpNetBIOS = dirAct.NetBios;
                tmpDirectoryAccount = dirAct.Account;
                tmpDirectoryAccountPassword = dirAct.PasswordDecrypted;
            }
            else
            {
                result.Success = false;
                result.Moved = false;
                result.Message = "Credentials not found";
                return result;
            }
        }

        try
        {
            // Computer accounts store sAMAccountName as the name plus a trailing $, so WS01 is
            // searched as WS01$.
            string sAMAccountName = computerName + "$";

            // LDAPS targets port 636 with the SSL flag, while plain LDAP uses the default port.
            // The bind user is NETBIOS\account.
            using (var directoryEntry = new DirectoryEntry(
                strTgt == "LDAPS" ? $"LDAP://{rootDn}:636" : $"LDAP://{rootDn}",
                $"{tmpNetBIOS}\\{tmpDirectoryAccount}",
                tmpDirectoryAccountPassword,
                strTgt == "LDAPS" ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure))
            using (var searcher = new DirectorySearcher(directoryEntry)
            {
                Filter = $"(&(objectClass=computer)(sAMAccountName={EscapeLdapFilterValue(sAMAccountName)}))",
                SearchScope = System.DirectoryServices.SearchScope.Subtree
            })
            {
                // Subtree search from the domain root finds the computer in any container.
                var existing = searcher.FindOne();
                if (existing != null)
                {
                    var foundPath = existing.GetDirectoryEntry().Properties["distinguishedName"].Value?.ToString();
                    // For example, CN=WS01,OU=WorkSpaces,DC=corp,DC=example,DC=com matches ouDn
                    // OU=WorkSpaces,DC=corp,DC=example,DC=com through a case-insensitive suffix
                    // test, while a blank ouDn never counts as the target OU.
                    result.DistinguishedName = foundPath;

                    // Already exists in desired OU
                    if (!string.IsNullOrWhiteSpace(foundPath) && !string.IsNullOrWhiteSpace(ouDn) && foundPath.EndsWith(ouDn, StringComparison.OrdinalIgnoreCase))
                    {
                        // Success is false even when the object is already where it should be, so
                        // callers must read AlreadyCorrect to tell this from a failure.
                        result.Success = false;
                        result.AlreadyCorrect = true;
                        result.Message = $"Computer already exists in target OU: {foundPath}";
                        return result;
                    }

                    // Exists elsewhere in domain do not move
                    result.Success = false;
                    // The object is reported but left where it is.
                    result.Moved = false;
                    result.Message = $"Computer exists elsewhere in AD: {foundPath}";
                    return result;
                }

                // Not found, proceed with creation
                result.Success = true;
                // Success=true is the only outcome that tells the caller it may create the
                // computer.
                result.Message = "Computer Doesnt Exist";
                return result;

            }
        }
        catch (Exception ex)
        {
            // Bind and search errors surface only through Message; DistinguishedName stays unset
            // unless a match was already read.
            result.Success = false;
            result.Message = ex.Message;
            return result;
        }

    }
    /// <summary>
    /// Same replacements as EscapeLdapFilter but with no null guard. Its only caller appends "$"
    /// first, so it never receives null.
    /// </summary>
    private static string EscapeLdapFilterValue(string value)
    {
        return value
            .Replace("\\", "\\5c")
            .Replace("*", "\\2a")
            .Replace("(", "\\28")
            .Replace(")", "\\29")
            .Replace("\0", "\\00");
    }

    /// <summary>
    /// Escapes backslash and comma for use in a DN component: "Smith, J" becomes "Smith\, J".
    /// </summary>
    private static string EscapeCnValue(string value)
    {
        // For simple cases this is enough. For full DN escaping, handle more characters.
        return value
            .Replace("\\", "\\\\")
            .Replace(",", "\\,");
    }

}
