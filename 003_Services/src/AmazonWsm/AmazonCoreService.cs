/*
 * Backs an AWS WorkSpaces management portal with shared helpers. It reads and seeds portal data
 * through Entity Framework. It gets a WorkSpaces client per account and region, assuming an STS
 * role for non-master accounts, to list directories. It computes retry back-off from a jitter
 * value held in static fields, and it builds and sends SMTP notification emails from stored
 * templates and portal settings. Every database call creates and disposes its own context from the
 * factory, and the email senders consult AlternateEmail for a second address. Most failures are
 * logged to the error log service or a daily text file and turned into null, false or an empty
 * result instead of being thrown.
 */
using System.Data;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Net.Mail;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using Amazon;
using Amazon.Runtime;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Models;
using Models.Context;
using Models.Dto;
using Models.Helpers;
using Models.Requests;
using Newtonsoft.Json;

namespace Services.AmazonWsm;

public class AmazonCoreService : IAmazonCoreService
{
    /// <summary>
    /// Shared by all instances and rewritten by every constructor call, so the most recent database
    /// read wins. GetSleep raises it by 1000 after a final retry and resets it to 1000 once it has
    /// fallen to 349 or below. GetNewJitterValue lowers it by one.
    /// </summary>
    public static int Jitter;

    /// <summary>
    /// Also static and reloaded by each constructor. GetSleep compares the retry number against it
    /// to detect that a caller has used up its retries.
    /// </summary>
    public static int MaxRetries;

    private IConfiguration _configuration;

    /// <summary>
    /// Each method builds a short-lived context from this factory and disposes it, so no context or
    /// tracked entity outlives a call.
    /// </summary>
    private IDbContextFactory<WsmContext> _contextFactory;

    /// <summary>
    /// Read by DefaultBucket. While it stays empty, the getter falls through to configuration.
    /// </summary>
    private string _defaultBucket = string.Empty;

    private ILoggingService _loggingService;

    public AmazonCoreService(IDbContextFactory<WsmContext> contextFactory, IConfiguration configuration, ILoggingService loggingService)
    {
        _contextFactory = contextFactory;
        _configuration = configuration;
        // MaxRetries and Jitter are loaded only after the factory is stored, because both readers
        // open a context from it.
        MaxRetries = GetRetries();
        Jitter = GetJitter();
        _loggingService = loggingService;
    }

    public string DefaultBucket
    {
        get
        {
            // The getter does not store the configured value back into the field, so the
            // configuration lookup repeats on each access.
            if (!string.IsNullOrEmpty(_defaultBucket)) return _defaultBucket;
            return _configuration.GetSection("AppSettings:AWSDefaultBucket").Value;
        }
    }

    /// <summary>
    /// Opens its own context and delegates. The three email senders call this overload even while
    /// they already hold another context.
    /// </summary>
    public string AlternateEmail(string email)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            return AlternateEmail(email, db);
        }
    }

    /// <summary>
    /// Returns the second address of the workspace user whose Email matches exactly. A custom
    /// setting chooses the source: either the AlternateEmail field on the user row, or the tag
    /// whose name is configured in PortalConfiguration.AlternateEmail. It returns an empty string
    /// when no address is found and null when any lookup throws, so callers test the result with
    /// string.IsNullOrEmpty.
    /// </summary>
    public string AlternateEmail(string email, WsmContext db)
    {
        var alt = "";
        try
        {
            // Only the first settings row is consulted. With no row, reading its flag throws and
            // the method returns null.
            var customSetting = db.CustomSettings.FirstOrDefault();
            var user = db.DirectoryWorkspaces.FirstOrDefault(x => x.Email == email);
            // In this branch the user is read without a null check, so an unknown email throws and
            // yields null rather than an empty string.
            if (customSetting.GetAlterateEmailFromAD)
            {
                //Get from AD User Object

                if (!string.IsNullOrEmpty(user.AlternateEmail)) alt = user.AlternateEmail;
            }
            else
            {
                if (user != null)
                {
                    var id = user.DirectoryWorkspaceId;
                    // The configured tag name is the lookup key. An empty name skips the tag
                    // search and leaves the result empty.
                    var alttag = db.PortalConfiguration.FirstOrDefault().AlternateEmail;
                    if (!string.IsNullOrEmpty(alttag))
                    {
                        var tag = db.Tags.FirstOrDefault(x => x.DirectoryWorkspaceId == id && x.TagName == alttag);
                        if (tag != null && !string.IsNullOrEmpty(tag.TagValue)) alt = tag.TagValue;
                    }
                }
            }
        }
        catch
        {
            // Any exception, including a missing configuration row, collapses to null here.
            return null;
        }

        return alt;
    }

    /// <summary>
    /// Calls STS AssumeRole with the given role ARN, using the account id as the session name. It
    /// wraps the returned temporary key, secret and token into SessionAWSCredentials for building a
    /// client. The STS client relies on the SDK's default credential and region resolution.
    /// </summary>
    public async Task<SessionAWSCredentials> AssumeRole(string account, string role)
    {
        try
        {
            var clientConfig = new AmazonSecurityTokenServiceConfig();
            var stsClient = new AmazonSecurityTokenServiceClient();
            var assumeRoleRequest = new AssumeRoleRequest
            {
                RoleArn = role, RoleSessionName = account
            };
            var assumeResponse = await stsClient.AssumeRoleAsync(assumeRoleRequest);
            var cred = assumeResponse.Credentials.AccessKeyId;
            var token = assumeResponse.Credentials.SessionToken;
            var secret = assumeResponse.Credentials.SecretAccessKey;
            return new SessionAWSCredentials(cred, secret, token);
        }
        catch (Exception e)
        {
            WriteToFile("AS 2997 Unable to assume role for account " + account + " - " + e.Message);
            _loggingService.CreateErrorLog("Error assuming role for account " + account + ": " + e.Message,
                "AmazonCoreService", "AssumeRole", LoggingSeverity.Error, e);
            // Rethrowing after logging to both the text log and the error log means the caller
            // sees the failure. GetDirectories lets it reach its outer catch.
            throw;
        }
    }

    /// <summary>
    /// Returns the first account row with that id, or null when none matches.
    /// </summary>
    public AWSAccount GetAccountforWs(string accountid)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            return db.AWSAccounts.FirstOrDefault(x => x.AccountId == accountid);
        }
    }

    /// <summary>
    /// Returns every account row. It first fills COVersion with the literal below on rows where it
    /// is null, saves, and reloads so the returned list reflects the saved values. Once every row
    /// is filled, later calls only read.
    /// </summary>
    public async Task<List<AWSAccount>> GetAccounts()
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            var getaccs = await db.AWSAccounts.ToListAsync();
            var accs = getaccs.Where(x => x.COVersion == null).ToList();
            if (accs.Any())
            {
                foreach (var acc in accs)
                    acc.COVersion = "2.9.x";
                db.SaveChanges();
                getaccs = await db.AWSAccounts.ToListAsync();
            }

            return getaccs;
        }
    }

    /// <summary>
    /// Lists the system names of regions flagged AppStreamAvailable. When none are flagged, it
    /// inserts the eleven seed regions below, eight of them flagged, and queries again. Because the
    /// test counts only flagged rows, a table whose rows are all unflagged also receives the seed
    /// rows. Errors are logged and produce an empty list.
    /// </summary>
    public async Task<List<string>> GetAwsAppStreamRegions()
    {
        try
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var regions = await db.Regions.Where(x => x.AppStreamAvailable == true).Select(x => x.SystemName)
                    .ToListAsync();
                if (regions.Count == 0)
                {
                    db.Regions.Add(new Region
                    {
                        RegionName = "London", SystemName = "eu-west-2", AppStreamAvailable = false
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Ireland", SystemName = "eu-west-1", AppStreamAvailable = true
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Oregon", SystemName = "us-west-2", AppStreamAvailable = true
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "North Virgina", SystemName = "us-east-1", AppStreamAvailable = true
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Frankfurt", SystemName = "eu-central-1", AppStreamAvailable = true
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Montreal", SystemName = "ca-central-1", AppStreamAvailable = false
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Sao Paulo", SystemName = "sa-east-1", AppStreamAvailable = false
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Singapore", SystemName = "ap-southeast-1", AppStreamAvailable = true
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Sydney", SystemName = "ap-southeast-2", AppStreamAvailable = true
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Tokyo", SystemName = "ap-northeast-1", AppStreamAvailable = true
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Seoul", SystemName = "ap-northeast-2", AppStreamAvailable = true
                    });
                    // Saving before the second query is required, because that query reads the
                    // database, not the pending additions.
                    await db.SaveChangesAsync();
                    regions = await db.Regions.Where(x => x.AppStreamAvailable == true).Select(x => x.SystemName)
                        .ToListAsync();
                }

                return regions;
            }
        }
        catch (Exception e)
        {
            _loggingService.CreateErrorLog(e.Message, "AmazonCoreService", "GetAwsAppStreamRegions",
                LoggingSeverity.Error, e);
        }

        return new List<string>();
    }

    /// <summary>
    /// Works like GetAwsAppStreamRegions but returns every region's system name and seeds only when
    /// the table is empty. On an exception it returns whatever the list held at that point, which
    /// is empty if the first query failed.
    /// </summary>
    public async Task<List<string>> GetAwsRegions()
    {
        var regions = new List<string>();
        try
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                regions = await db.Regions.Select(x => x.SystemName).ToListAsync();
                if (regions.Count == 0)
                {
                    db.Regions.Add(new Region
                    {
                        RegionName = "London", SystemName = "eu-west-2", AppStreamAvailable = false
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Ireland", SystemName = "eu-west-1", AppStreamAvailable = true
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Oregon", SystemName = "us-west-2", AppStreamAvailable = true
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "North Virgina", SystemName = "us-east-1", AppStreamAvailable = true
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Frankfurt", SystemName = "eu-central-1", AppStreamAvailable = true
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Montreal", SystemName = "ca-central-1", AppStreamAvailable = false
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Sao Paulo", SystemName = "sa-east-1", AppStreamAvailable = false
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Singapore", SystemName = "ap-southeast-1", AppStreamAvailable = true
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Sydney", SystemName = "ap-southeast-2", AppStreamAvailable = true
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Tokyo", SystemName = "ap-northeast-1", AppStreamAvailable = true
                    });
                    db.Regions.Add(new Region
                    {
                        RegionName = "Seoul", SystemName = "ap-northeast-2", AppStreamAvailable = true
                    });
                    await db.SaveChangesAsync();
                    // This reload runs synchronously and, straight after seeding, returns all
                    // eleven names.
                    regions = db.Regions.Select(x => x.SystemName).ToList();
                }

                return regions;
            }
        }
        catch (Exception e)
        {
            _loggingService.CreateErrorLog(e.Message, "AmazonCoreService", "GetAwsRegions", LoggingSeverity.Error, e);
        }

        return regions;
    }

    /// <summary>
    /// Sends a DescribeConnectionAliases call through the caller's client and returns the raw
    /// response. Any failure is written to the text log and becomes null.
    /// </summary>
    public async Task<DescribeConnectionAliasesResponse> GetConnectionAliasAsync(IAmazonWorkSpaces client,
        string aliasId)
    {
        var aliases = new List<string>();
        aliases.Add(aliasId);

        try
        {
            WriteToFile("AS3779 Get Connection Alias" + DateTime.Now.ToString());

            var request = new DescribeConnectionAliasesRequest();
            return await client.DescribeConnectionAliasesAsync(request);
        }
        catch (Exception e)
        {
            WriteToFile("Error Getting Connection Alias " + e.Message + DateTime.Now.ToString());
        }

        return null;
    }

    /// <summary>
    /// Asks the licensing server's IP lookup endpoint for the location of ip and maps the JSON into
    /// a new IpLocationCache stamped with the current local time. The entry is only built here, not
    /// stored. Network, deserialisation or null-response failures are logged and return null.
    /// </summary>
    public async Task<IpLocationCache> GetCountryFromIPAsync(string ip)
    {
        var url = AppInfo.LicensingUrl + "/api/iplookup/" + "?ip=" + ip +
                  "&apiKey=YOUR_API_KEY";
        using (var client = new HttpClient())
        {
            try
            {
                var result = await client.GetStringAsync(url);
                var response = JsonConvert.DeserializeObject<ipInfo>(result);

                // IpAddress is the queried address passed in, not a value from the response.
                var cache = new IpLocationCache()
                {
                    Region = response.regionName,
                    Country = response.countryName,
                    CountryCode = response.countryCode,
                    City = response.cityName,
                    IpAddress = ip,
                    Latitude = response.latitude,
                    Longitude = response.longitude,
                    UpdatedDate = DateTime.Now
                };
                return cache;
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog("Unable to lookup IP", "AmazonCoreService", "GetCountryFromIPAsync",
                    LoggingSeverity.Error, e);
                return null;
            }
        }
    }

    /// <summary>
    /// Collects the WorkSpaces directories of every account in every known region by paging through
    /// DescribeWorkspaceDirectories, with a fresh client for each pair. For example, two accounts
    /// and three regions create six clients. An error inside the per-pair try is logged and the
    /// loop moves on. A failure before that try, in endpoint lookup or role assumption, reaches the
    /// outer catch and returns only the directories gathered so far.
    /// </summary>
    public async Task<List<WorkspaceDirectory>> GetDirectories()
    {
        var directories = new List<WorkspaceDirectory>();
        try
        {
            var regions = await GetAwsRegions();
            var accounts = await GetAccounts();
            foreach (var account in accounts)
            foreach (var region in regions)
            {
                var clientConfig = new AmazonWorkSpacesConfig();
                // The SDK itself retries each request up to 5 times in standard mode (SDK v4 has no legacy mode), on top of any
                // retry logic in callers.
                clientConfig.RetryMode = RequestRetryMode.Standard;
                clientConfig.MaxErrorRetry = 5;
                // GetBySystemName takes the stored SystemName from the regions table, such as
                // eu-west-2.
                clientConfig.RegionEndpoint = RegionEndpoint.GetBySystemName(region);
                var client = new AmazonWorkSpacesClient(clientConfig);
                // The client built with default credentials is kept only for master accounts.
                // Other accounts replace it with one that uses the assumed role's temporary
                // credentials and the same config.
                if (account.MasterAccount == false)
                {
                    var role = account.RoleToAssum;
                    client = new AmazonWorkSpacesClient(await AssumeRole(account.AccountId, role), clientConfig);
                }

                try
                {
                    var request = new DescribeWorkspaceDirectoriesRequest();
                    // The paginator issues further requests as the await foreach consumes pages,
                    // so errors from later pages also surface inside this try.
                    var paginator = client.Paginators.DescribeWorkspaceDirectories(request);


                    if (paginator.Directories != null)
                        await foreach (var idirectory in paginator.Directories)
                            directories.Add(idirectory);
                }
                catch (Exception e)
                {
                    _loggingService.CreateErrorLog(e.Message, "AmazonWorkspaceService", "GetDirectories",
                        LoggingSeverity.Error, e);
                }
            }

            return directories;
        }
        catch (Exception e)
        {
            _loggingService.CreateErrorLog(e.Message, "AmazonWorkspaceService", "GetDirectories", LoggingSeverity.Error,
                e);
            return directories;
        }
    }

    /// <summary>
    /// Reads APIJitter from the first portal configuration row. With no row, FirstOrDefault on the
    /// projected int yields 0, which GetSleep later lifts to 1000. A query failure returns 3000.
    /// </summary>
    public int GetJitter()
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            try
            {
                return db.PortalConfiguration.Select(c => c.APIJitter).FirstOrDefault();
            }
            catch (Exception e)
            {
                return 3000;
            }
        }
    }

    /// <summary>
    /// Lowers the shared jitter by one per call while it is at least 350. For example, 350 becomes
    /// 349 and the next GetSleep resets that to 1000, so repeated calls never push it below 349.
    /// </summary>
    public void GetNewJitterValue()
    {
        if (Jitter >= 350) Jitter += -1;
    }

    /// <summary>
    /// Reads the computed password expiry attribute of a directory entry and converts that Windows
    /// file time to local time. The attribute arrives either as a plain Int64 or as a COM
    /// large-integer object whose HighPart and LowPart are read by reflection. It returns null when
    /// the attribute is missing or zero.
    /// </summary>
    public DateTime? GetPasswordExpirationDate(DirectoryEntry entry)
    {
        if (entry.Properties.Contains("msDS-UserPasswordExpiryTimeComputed"))
        {
            var rawValue = entry.Properties["msDS-UserPasswordExpiryTimeComputed"].Value;
            var expirationTime = rawValue is Int64 longValue
                ? longValue
                : ((Int64)(int)rawValue.GetType().InvokeMember("HighPart", BindingFlags.GetProperty, null, rawValue, null) << 32)
                  | (uint)(int)rawValue.GetType().InvokeMember("LowPart", BindingFlags.GetProperty, null, rawValue, null);
            if (expirationTime != 0) return DateTime.FromFileTime(expirationTime);
        }

        return null;
    }

    /// <summary>
    /// Reads APIRetry from the first portal configuration row and feeds MaxRetries. No row gives 0,
    /// and a query failure gives 5.
    /// </summary>
    public int GetRetries()
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            try
            {
                return db.PortalConfiguration.Select(c => c.APIRetry).FirstOrDefault();
            }
            catch
            {
                return 5;
            }
        }
    }

    /// <summary>
    /// Returns a randomised back-off that grows with the retry number: a random value from 1 to
    /// Jitter minus 1, since Next excludes its upper bound, multiplied by retry. For example,
    /// Jitter 1000 and retry 3 give a value from 3 to 2997. When retry equals MaxRetries the call
    /// counts as a rate-limit breach: it saves a RateExceededLog row, raises Jitter by 1000 for all
    /// later callers, and logs the event.
    /// </summary>
    public int GetSleep(int retry, string account, string region)
    {
        var rnd = new Random();
        // Floors the shared jitter so Next always has a usable range. This pairs with
        // GetNewJitterValue, which stops decreasing at 349.
        if (Jitter <= 349) Jitter = 1000;

        // The sleep is computed before the jitter increase below, so the raise affects only later
        // calls.
        var sleep = rnd.Next(1, Jitter) * retry;
        if (retry == MaxRetries)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var e = new RateExceededLog
                {
                    Exceeded = true, TimeStamp = DateTime.Now, Account = account, Region = region
                };
                db.RateExceededLogs.Add(e);
                db.SaveChanges();
            }

            Jitter += 1000;
            WriteToFile("AWS API Rate Exceeded " + retry.ToString() + " " + DateTime.Now.ToString());
            _loggingService.CreateErrorLog($"AWS API Rate Exceeded: {retry}", "AmazonCoreService", "GetSleep",
                LoggingSeverity.Error);
        }

        return sleep;
    }

    /// <summary>
    /// Fills request.TemplateValues with placeholder values for a workspace email: identity fields,
    /// today's long date with commas removed, and the registration code, preferring RegCodeAlias
    /// over RegCode. rebuildTime is added only when RebootTime is set. unusedDays is added only for
    /// primary workspaces with a known last connection. An exception is logged and swallowed, and
    /// values added before it stay in place.
    /// </summary>
    public void PopulateEmailTemplateVariables(TemplatedCommunicationRequest request, DirectoryWorkspace workspace)
    {
        try
        {
            var simpleUsername = ExtractSimpleUsername(workspace.Username);
            var dateToday = DateTime.Now.ToLongDateString().Replace(",", "");
            var registrationCode = string.IsNullOrEmpty(workspace.RegCodeAlias)
                ? workspace.RegCode
                : workspace.RegCodeAlias;
            request.TemplateValues.Add("registrationCode", registrationCode);
            request.TemplateValues.Add("username", workspace.Username);
            request.TemplateValues.Add("usernameSimple", simpleUsername);
            request.TemplateValues.Add("date", dateToday);
            request.TemplateValues.Add("givenName", workspace.GivenName);
            request.TemplateValues.Add("surname", workspace.Surname);
            request.TemplateValues.Add("hostName", workspace.ComputerName);
            request.TemplateValues.Add("ipAddress", workspace.IpAddress);
            request.TemplateValues.Add("workspaceId", workspace.WorkSpId);
            if (workspace.RebootTime != null) request.TemplateValues.Add("rebuildTime", workspace.RebootTime.ToString());

            if (workspace.LastConnect != null && workspace.SecondaryWorkSpace == false)
            {
                // Counts whole calendar days between today and the date of the last connection,
                // ignoring time of day. For example, a connection late yesterday and one early
                // yesterday both give 1.
                var unusedDays = (DateTime.Today - workspace.LastConnect.Value.Date).Days.ToString();
                request.TemplateValues.Add("unusedDays", unusedDays.ToString());
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Error populating email template", "AmazonCoreService",
                "PopulateEmailTemplateVariables", LoggingSeverity.Error, ex);
        }
    }

    /// <summary>
    /// Counts rate-exceeded rows stamped within the past 24 hours, measured in local time like the
    /// stamps GetSleep writes.
    /// </summary>
    public int RateExceptionsCount()
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            var threshold = DateTime.Now.AddHours(-24);
            return db.RateExceededLogs.Where(x => x.TimeStamp >= threshold).Count();
        }
    }

    /// <summary>
    /// Stores a caller-built log row using its own context.
    /// </summary>
    public async Task SaveRateException(RateExceededLog rateExceededLog)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            db.RateExceededLogs.Add(rateExceededLog);
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Emails the user that a workspace is scheduled for deletion on deleteDate, using the
    /// DeleteScheduled template and creating it with default text when missing. The user row,
    /// matched by email, supplies optional name, host and IP values. Returns true when the mail is
    /// sent, suppressed by the simulate setting, or the template is disabled. Returns false when no
    /// SMTP server is configured or any step throws.
    /// </summary>
    public bool SendDeleteScheduled(string recipientemail, string WorkSpaceId, string deleteDate)
    {
        try
        {
            var body = "";
            using (var db = _contextFactory.CreateDbContext())
            {
                // Only the first custom settings and portal configuration rows are used. A missing
                // settings row throws here, and the outer catch returns false.
                var simulate = db.CustomSettings.FirstOrDefault().AutoDeleteSimulate;
                var portal = db.PortalConfiguration.FirstOrDefault();
                var template = db.EmailTemplates.FirstOrDefault(x => x.TemplateName == "DeleteScheduled");
                var user = db.DirectoryWorkspaces.FirstOrDefault(x => x.Email == recipientemail);

                if (template == null)
                {
                    var temp = new EmailTemplate
                    {
                        TemplateName = "DeleteScheduled",
                        Paragraph1 = "Hello, this is an automated message sent from the WorkSpace Management Portal",
                        Paragraph2 = "The WorkSpace ",
                        Paragraph3 = " assigned to your account has been scheduled for Termination.",
                        Paragraph4 =
                            "If you still require access to the WorkSpace please connect to it within the next 7 days or contact the IT Department.",
                        Email =
                            "<p>Hello, this is an automated message sent from the WorkSpace Management Portal</p><p>The WorkSpace {{workspaceId}}&nbsp;&nbsp;assigned to your account has been scheduled for Termination.</p><p>If you still require access to the WorkSpace please logon to your WorkSpace before {{terminationDate}} or contact the IT department</p><p>If you take no action the WorkSpace will be terimated on&nbsp;{{terminationDate}}</p>",
                        Subject = "AWS WorkSpace Termination Scheduled",
                        DisableEmail = false
                    };

                    db.EmailTemplates.Add(temp);
                    db.SaveChanges();
                }

                // Re-reading after the possible insert ensures template is not null for the
                // replacements below.
                template = db.EmailTemplates.FirstOrDefault(x => x.TemplateName == "DeleteScheduled");
                // These substitutions change the tracked entity in memory only. Nothing is saved
                // afterwards in this method, so the stored template keeps its placeholders.
                template.Email = template.Email.Replace("{{workspaceId}}", WorkSpaceId);
                template.Email = template.Email.Replace("{{terminationDate}}", deleteDate);
                if (user != null)
                {
                    template.Email = template.Email.Replace("{{givenName}}", user.GivenName);
                    template.Email = template.Email.Replace("{{surname}}", user.Surname);
                    // The hostName placeholder receives ComputeTypeName from the user row.
                    template.Email = template.Email.Replace("{{hostName}}", user.ComputeTypeName);
                    template.Email = template.Email.Replace("{{ipAddress}}", user.IpAddress);
                }
                else
                {
                    // Without a user row only the name placeholders are blanked; hostName and
                    // ipAddress stay as written.
                    template.Email = template.Email.Replace("{{givenName}}", "");
                    template.Email = template.Email.Replace("{{surname}}", "");
                }

                body = template.Email;
                var smtpserver = portal.SMTPServer;
                if (!string.IsNullOrEmpty(smtpserver))
                {
                    var port = (int)portal.SMTPPort;
                    var from = portal.SMTPUser;
                    var pwd = portal.SMTPPwdDecrypted;
                    var client = new SmtpClient(smtpserver, port)
                    {
                        EnableSsl = portal.SMTPTLS, Credentials = new System.Net.NetworkCredential(from, pwd)
                    };
                    var e = new MailMessage(portal.FromEmail, recipientemail)
                    {
                        Subject = template.Subject, IsBodyHtml = true
                    };
                    // The alternate address becomes a second To recipient on this same message,
                    // whereas the other senders send it a separate copy.
                    var alternateEmail = AlternateEmail(recipientemail);
                    if (!string.IsNullOrEmpty(alternateEmail))
                        e.To.Add(alternateEmail);
                    e.Body = "<html><body> " + body + "</body></html>";

                    try
                    {
                        // A disabled template still returns true, so callers treat it as handled.
                        if (template.DisableEmail) return true;

                        // Under simulation nothing is sent, yet the success line is still written
                        // and true returned.
                        if (!simulate) client.Send(e);
                        WriteToFile("Email sent warning of unused WorkSpace scheduled Termination on " +
                                    deleteDate + " " + WorkSpaceId + " " + DateTime.Now.ToString());
                        return true;
                    }
                    catch (Exception ex)
                    {
                        WriteToFile("AS 7904 Error sending Email " + ex.Message + DateTime.Now.ToString());
                        return false;
                    }
                }

                return false;
            }
        }
        catch (Exception ex)
        {
            WriteToFile("AS 7904 Error sending Email " + ex.Message + DateTime.Now.ToString());
            return false;
        }
    }

    /// <summary>
    /// Sends a prepared message through the configured SMTP server, using the message's own sender
    /// and recipients. It then sends a copy with the same subject, body and HTML flag, from
    /// FromEmail, to the alternate address of the message's first recipient. A message with no
    /// recipients throws before anything is sent. Send failures are logged and rethrown, and if the
    /// first send fails the copy is not attempted.
    /// </summary>
    public void SendEmail(MailMessage message)
    {
        PortalConfiguration cfg;
        var m = new MailMessage();
        using (var db = _contextFactory.CreateDbContext())
        {
            cfg = db.PortalConfiguration.FirstOrDefault();
        }

        // This read sits outside the try, so a missing configuration row throws to the caller
        // without being logged.
        var smtpserver = cfg.SMTPServer;
        var port = (int)cfg.SMTPPort;
        var from = cfg.SMTPUser;
        var pwd = cfg.SMTPPwdDecrypted;

        var alternateEmail = AlternateEmail(message.To.FirstOrDefault().Address);

        var client = new SmtpClient(smtpserver, port)
        {
            EnableSsl = cfg.SMTPTLS, Credentials = new System.Net.NetworkCredential(from, pwd)
        };
        if (!string.IsNullOrEmpty(alternateEmail))
            m = new MailMessage(cfg.FromEmail, alternateEmail)
            {
                Subject = message.Subject, Body = message.Body, IsBodyHtml = message.IsBodyHtml
            };

        try
        {
            client.Send(message);
            if (!string.IsNullOrEmpty(alternateEmail))
            {
                client.Send(m);
            }
        }
        catch (Exception e)
        {
            WriteToFile("Error sending Email " + e.Message + DateTime.Now.ToString());
            throw;
        }
    }


    /// <summary>
    /// Sends a plain-text notice, built line by line, with the username, the generated password and
    /// the directory registration code. It goes to the recipient and, if one exists, to the
    /// alternate address. Every failure is only written to the text log, so callers get neither an
    /// exception nor a result.
    /// </summary>
    public void SendEmail(string recipientemail, string username, string regcode, string password, string directorycode)
    {
        var m = new MailMessage();

        try
        {
            var body = new StringBuilder();
            body.AppendLine("Hello, this is an automated message sent from the AWS WorkSpace Management Portal");
            body.AppendLine();
            body.Append("A WorkSpace has been created for ");
            body.Append(username);
            body.AppendLine();
            body.AppendLine();
            body.Append(
                "A random password has been generated for you to pass onto the user.  They should be informed to change this password ");
            body.Append(password);
            body.AppendLine();
            body.AppendLine();
            body.AppendLine(
                "If they have not already download the AWS WorkSpace Client it can be obtained from https://clients.amazonworkspaces.com/");
            body.AppendLine();
            body.Append("The registration code for this directory is  ");
            body.Append(directorycode);
            body.AppendLine();


            PortalConfiguration cfg;
            using (var db = _contextFactory.CreateDbContext())
            {
                cfg = db.PortalConfiguration.FirstOrDefault();
            }

            // With no configuration row, cfg is null and reading SMTPServer throws into the outer
            // catch.
            var smtpserver = cfg.SMTPServer;
            var port = (int)cfg.SMTPPort;
            var from = cfg.SMTPUser;
            var pwd = cfg.SMTPPwdDecrypted;
            var client = new SmtpClient(smtpserver, port)
            {
                EnableSsl = cfg.SMTPTLS, Credentials = new System.Net.NetworkCredential(from, pwd)
            };
            var e = new MailMessage(cfg.FromEmail, recipientemail)
            {
                Subject = "AWS WorkSpace Information", Body = body.ToString()
            };
            e.Subject = e.Subject;

            var alternateEmail = AlternateEmail(recipientemail);
            // The alternate copy is sent before the main message and its errors are ignored, so a
            // failing main send does not stop it.
            if (!string.IsNullOrEmpty(alternateEmail))
                try
                {
                    m = new MailMessage(cfg.FromEmail, alternateEmail)
                    {
                        Subject = e.Subject, Body = e.Body, IsBodyHtml = e.IsBodyHtml
                    };
                    m.Body = e.Body;
                    client.Send(m);
                }
                catch
                {
                }

            e.Body = e.Body;
            try
            {
                client.Send(e);
                WriteToFile("AS 7937 Email sent to  " + recipientemail + " " + DateTime.Now.ToString());
            }
            catch (Exception ex)
            {
                WriteToFile("AS 7941 Error sending Email " + ex.Message + DateTime.Now.ToString());
            }
        }
        catch (Exception ex)
        {
            WriteToFile("AS 7946 Error sending Email " + ex.Message + DateTime.Now.ToString());
        }
    }

    /// <summary>
    /// Sends the WorkSpaceCreated template, created with default text when missing, to the
    /// recipient and a separate copy to the alternate address. An empty recipient is logged as
    /// information and reported as true. Returns true when sent or when the template is disabled,
    /// and false when no SMTP server is set or anything throws. SMTP errors and other errors are
    /// written to the text log with different messages.
    /// </summary>
    public bool SendWorkSpaceCreated(string recipientemail, string username, string regcode, string workspaceId)
    {
        if (string.IsNullOrEmpty(recipientemail))
        {
            _loggingService.CreateLog("No recpient email address", "No recpient email address", workspaceId, "",
                username, LoggingSeverity.Information, "AmazonCoreService", "SendWorkSpaceCreated");
            return true;
        }

        try
        {
            var m = new MailMessage();
            var body = "";
            using (var db = _contextFactory.CreateDbContext())
            {
                var portal = db.PortalConfiguration.FirstOrDefault();
                var template = db.EmailTemplates.FirstOrDefault(x => x.TemplateName == "WorkSpaceCreated");
                // Here the user row is matched by workspace id rather than by email.
                var user = db.DirectoryWorkspaces.FirstOrDefault(x => x.WorkSpId == workspaceId);
                if (template == null)
                {
                    var temp = new EmailTemplate
                    {
                        TemplateName = "WorkSpaceCreated",
                        Paragraph1 = "Hello, this is an automated message sent from the WorkSpace Management Portal",
                        Paragraph2 = "A WorkSpace has been created for ",
                        Paragraph3 =
                            "If you are using a device that does not have the WorkSpaces client already installed, it can be downloaded from https://clients.amazonworkspaces.com/",
                        Paragraph4 = "The registration code for this directory is ",
                        Email =
                            "<p>Hello, this is an automated message sent from the WorkSpace Management Portal</p><p>A WorkSpace has been created for {{username}}</p><p>If are using a device that does not have the WorkSpaces client already installed, it can be download from https://clients.amazonworkspaces.com/</a></p><p>The registration code for this directory is {{registrationCode}}</p><p><br></p>",
                        Subject = "AWS WorkSpace Information",
                        DisableEmail = false
                    };

                    db.EmailTemplates.Add(temp);
                    db.SaveChanges();
                }

                template = db.EmailTemplates.FirstOrDefault(x => x.TemplateName == "WorkSpaceCreated");
                template.Email = template.Email.Replace("{{username}}", username);
                template.Email = template.Email.Replace("{{registrationCode}}", regcode);
                // The date placeholder is filled in this sender only; SendDeleteScheduled leaves
                // it untouched.
                template.Email = template.Email.Replace("{{date}}", DateTime.Now.ToLongDateString());
                template.Email = template.Email.Replace("{{workspaceId}}", workspaceId);
                if (user != null)
                {
                    template.Email = template.Email.Replace("{{givenName}}", user.GivenName);
                    template.Email = template.Email.Replace("{{surname}}", user.Surname);
                    template.Email = template.Email.Replace("{{hostName}}", user.ComputeTypeName);
                    template.Email = template.Email.Replace("{{ipAddress}}", user.IpAddress);
                }
                else
                {
                    template.Email = template.Email.Replace("{{givenName}}", "");
                    template.Email = template.Email.Replace("{{surname}}", "");
                }

                body = template.Email;

                var smtpserver = portal.SMTPServer;
                if (!string.IsNullOrEmpty(smtpserver))
                {
                    var port = (int)portal.SMTPPort;
                    var from = portal.SMTPUser;
                    var pwd = portal.SMTPPwdDecrypted;
                    var client = new SmtpClient(smtpserver, port)
                    {
                        EnableSsl = portal.SMTPTLS, Credentials = new System.Net.NetworkCredential(from, pwd)
                    };
                    var e = new MailMessage(portal.FromEmail, recipientemail)
                    {
                        Subject = template.Subject, IsBodyHtml = true
                    };


                    var alternateEmail = AlternateEmail(recipientemail);
                    if (!string.IsNullOrEmpty(alternateEmail))
                    {
                        m = new MailMessage(portal.FromEmail, alternateEmail)
                        {
                            Subject = e.Subject, Body = e.Body, IsBodyHtml = e.IsBodyHtml
                        };
                        // The copy's body is set after construction because e has no body yet when
                        // it is copied. Both messages get the same HTML wrapper.
                        m.Body = "<html><body> " + body + "</body></html>";
                    }

                    e.Body = "<html><body> " + body + "</body></html>";

                    try
                    {
                        if (!template.DisableEmail)
                        {
                            // The alternate copy is sent only after the main send succeeds.
                            client.Send(e);
                            if (!string.IsNullOrEmpty(alternateEmail))
                                client.Send(m);
                            WriteToFile("WorkSpace Created email sent to  " + recipientemail + " " +
                                        DateTime.Now.ToString());
                            return true;
                        }

                        return true;
                    }
                    catch (SmtpException mex)
                    {
                        WriteToFile("AS10890 WorkSpace Created email failed  " + mex.Message + " " +
                                    DateTime.Now.ToString());
                        return false;
                    }
                    catch (Exception ex)
                    {
                        WriteToFile("AS 7811 Error sending Email " + ex.Message + DateTime.Now.ToString());
                        return false;
                    }
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            WriteToFile("AS 7818 Error sending Email " + ex.Message + DateTime.Now.ToString());
            return false;
        }
    }


    /// <summary>
    /// Turns a list into a DataTable named after T, with one column per public instance property in
    /// the order reflection returns them and one row per item. Columns are created with only a
    /// name, so each takes the DataTable default string type. An empty list yields the columns and
    /// no rows.
    /// </summary>
    public DataTable ToDataTable<T>(List<T> items)
    {
        var dataTable = new DataTable(typeof(T).Name);

        //Get all the properties
        var Props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var prop in Props)
            //Setting column names as Property names
            dataTable.Columns.Add(prop.Name);
        foreach (var item in items)
        {
            var values = new object[Props.Length];
            for (var i = 0; i < Props.Length; i++)
                //inserting property values to datatable rows
                values[i] = Props[i].GetValue(item, null);
            dataTable.Rows.Add(values);
        }

        return dataTable;
    }

    /// <summary>
    /// Updates the first workspace row with this username. The email is always overwritten, even
    /// with an empty value, while given name and surname change only when non-empty. A missing row
    /// does nothing, and any exception is swallowed.
    /// </summary>
    public void UpdateEmail(string userName, string email, string givenName, string surname)
    {
        try
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var workspace = db.DirectoryWorkspaces.FirstOrDefault(x => x.Username == userName);
                if (workspace != null)
                {
                    workspace.Email = email;
                    if (!string.IsNullOrEmpty(givenName))
                        workspace.GivenName = givenName;
                    if (!string.IsNullOrEmpty(surname))
                        workspace.Surname = surname;
                    db.SaveChanges();
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Appends one line to a per-day text file in a Logs folder under the application base
    /// directory, creating both as needed. The file name uses the current culture's short date with
    /// '/' replaced by '_', and any other separators are kept. All errors are swallowed so logging
    /// can never break the caller.
    /// </summary>
    public void WriteToFile(string Message)
    {
        try
        {
            var path = AppDomain.CurrentDomain.BaseDirectory + "\\Logs";
            if (!System.IO.Directory.Exists(path)) System.IO.Directory.CreateDirectory(path);

            var filepath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\ServiceLog_" +
                           DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";
            // Both branches write the same single line; the first one creates the day's file.
            if (!File.Exists(filepath))
                using (var sw = File.CreateText(filepath))
                {
                    sw.WriteLine(Message);
                }
            else
                using (var sw = File.AppendText(filepath))
                {
                    sw.WriteLine(Message);
                }
        }
        catch
        {
        }
    }

    private static string ExtractSimpleUsername(string fullUsername)
    {
        if (string.IsNullOrWhiteSpace(fullUsername))
            return string.Empty;

        // Handle DOMAIN\username format
        var parts = fullUsername.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return fullUsername;

        // Return the last part (the actual username, not the domain)
        return parts.Last();
    }
}
