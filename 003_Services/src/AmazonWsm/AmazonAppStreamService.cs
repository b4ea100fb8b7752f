/*
 * Keeps AppStream data in step across the AppStream API, daily S3 usage reports, Active Directory
 * groups and the database, and answers reporting queries over the stored rows. Active Directory
 * group members are mirrored into AppGroupUsers, and those rows are turned into one per-user CSV
 * of dynamic apps on disk. Fleets, capacity snapshots, report-based sessions and live polled
 * sessions are written to their tables. Live sessions also get a price and are closed once
 * AppStream stops listing them. Each method opens and disposes its own context from the factory,
 * so no tracked entities carry over between calls. The account-wide entry points list
 * AppStream-enabled accounts and call the per-account methods one after another.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Amazon.AppStream;
using Amazon.AppStream.Model;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Models.Dto.AppStream;
using Models.Filtering;
using Models.Pagination;
using Services.AmazonWsm.Facades;
using Fleet = Amazon.AppStream.Model.Fleet;
using Image = Amazon.AppStream.Model.Image;
using Session = Amazon.AppStream.Model.Session;
using Stack = Amazon.AppStream.Model.Stack;

namespace Services.AmazonWsm
{
    /// <summary>
    /// Stateless apart from the injected services, so one instance can serve any number of calls.
    /// Many background methods log failures and carry on, while StartFleet and StopFleet log and
    /// rethrow.
    /// </summary>
    public class AmazonAppStreamService : IAmazonAppStreamService
    {
        /// <summary>
        /// Each method creates a fresh WsmContext from this factory and disposes it before
        /// returning.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly IAmazonCoreService _amazonCoreService;
        /// <summary>
        /// Supplies the S3 client that ReadSessionFile uses to download the daily report files.
        /// </summary>
        private readonly IAmazonS3Service _amazonS3Service;
        private readonly ILoggingService _loggingService;
        /// <summary>
        /// Creates the per-account, per-region AppStream clients that every AppStream API call goes
        /// through.
        /// </summary>
        private readonly IAmazonClientFactory _clientFactory;

        public AmazonAppStreamService(IDbContextFactory<WsmContext> contextFactory, IAmazonClientFactory clientFactory, IAmazonCoreService amazonCoreService, ILoggingService loggingService, IAmazonS3Service amazonS3Service)
        {
            _contextFactory = contextFactory;
            _amazonCoreService = amazonCoreService;
            _loggingService = loggingService;
            _amazonS3Service = amazonS3Service;
            _clientFactory = clientFactory;
        }

        /// <summary>
        /// Writes one CSV per member of the configured AppStream group, listing the dynamic apps
        /// that member's AppGroupUsers rows grant. Runs only when AppStream and DynamicApps are
        /// both on and a group name is set. Any failure outside the per-member loop is logged by
        /// the outer catch and the method returns normally.
        /// </summary>
        public async Task CreateAppStreamFiles()
        {
            using var db = _contextFactory.CreateDbContext();
            try
            {
                var configuration = await db.PortalConfiguration.FirstOrDefaultAsync();
                // All available apps are loaded once, so each member's assignments are matched in
                // memory instead of by a query per assignment.
                var availableApps = await db.AvailableApps.ToListAsync();
                if (configuration.AppStream && configuration.DynamicApps && !string.IsNullOrEmpty(configuration.AppStreamAppGroup))
                {
                    var groupName = configuration.AppStreamAppGroup;
                    // Binds to the domain of the account running the process. It is replaced below
                    // by a context scoped to a container with explicit credentials, but only when
                    // the forest account, the password and the group container are all set.
                    var context = new PrincipalContext(ContextType.Domain, Environment.UserDomainName);
                    if (!string.IsNullOrEmpty(configuration.ForestAccount) && !string.IsNullOrEmpty(configuration.ForestPassword) && !string.IsNullOrEmpty(configuration.AppStreamGrpContext))
                    {
                        // The emptiness check is on ForestPassword, but the decrypted form of the
                        // password is what gets passed to the directory.
                        context = new PrincipalContext(ContextType.Domain, Environment.UserDomainName, configuration.AppStreamGrpContext, configuration.ForestAccount, configuration.ForestPasswordDecrypted);
                    }
                    var group = GroupPrincipal.FindByIdentity(context, groupName);
                    // GetMembers without arguments returns only direct members, so users who
                    // belong through a nested group get no file.
                    foreach (var member in group.GetMembers())
                    {
                        // A fresh list for each member keeps one user's apps out of the next
                        // user's file.
                        List<DynamicAppDetails> userDynamicAppCollection = new List<DynamicAppDetails>();
                        try
                        {
                            var parentDomain = member.Context.Name.Split('.')[0];
                            var username = parentDomain + "\\" + member.SamAccountName;
                            var assignedApps = await db.AppGroupUsers.Where(x => x.UserName == username).ToListAsync();
                            // Ids start at 1 and grow only when an assignment matches, so the
                            // written ids run 1..n with no gaps even when some assignments are
                            // skipped.
                            var itemId = 1;
                            foreach (var assignedApp in assignedApps)
                            {
                                // Only apps flagged DynamicApp count. An assignment whose group
                                // has no such app adds nothing. If several apps share the group
                                // name, the first one in the list is used.
                                var match = availableApps.FirstOrDefault(x => x.DynamicApp && x.GroupName == assignedApp.GroupName);
                                if (match != null)
                                {
                                    var userGlobal = new DynamicAppDetails
                                    {
                                        Id = itemId,
                                        AppName = match.AppName,
                                        LaunchPath = match.LaunchPath,
                                        AppIconB64 = match.AppIconB64
                                    };

                                    userDynamicAppCollection.Add(userGlobal);
                                    itemId++;
                                }
                            }
                            // A member with no matching apps gets no new file, and any file
                            // already on disk for them is left as it is.
                            if (userDynamicAppCollection.Any())
                            {
                                // The file name is the bare SamAccountName, without the domain
                                // prefix used for the lookup. For example, jdoe gives jdoe.csv.
                                var userFilename = member.SamAccountName + ".csv";
                                CreateUserAppStreamAppCollectionCsv(userDynamicAppCollection, userFilename, configuration);
                            }
                        }
                        catch (Exception e)
                        {
                            // This catch is per member, so a failure for one user is logged and
                            // the loop moves on to the next member.
                            _loggingService.CreateErrorLog(e.Message, "AmazonAppStreamService", "CreateAppStreamFiles", LoggingSeverity.Error, e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog(e.Message, "AmazonAppStreamService", "CreateAppStreamFiles", LoggingSeverity.Error, e);
            }
        }

        /// <summary>
        /// Writes the CSV text to the configured folder, or to D:\AppStreamApps when DynAppPath is
        /// empty. File.WriteAllText replaces any existing file of that name. Errors go to both the
        /// core service's file log and the logging service and are not rethrown, so the caller's
        /// member loop keeps going.
        /// </summary>
        private void CreateUserAppStreamAppCollectionCsv(List<DynamicAppDetails> apps, string filename, PortalConfiguration configuration)
        {
            try
            {
                var path = !string.IsNullOrEmpty(configuration.DynAppPath) ? configuration.DynAppPath : @"D:\AppStreamApps";
                // The folder and file name are joined with a literal backslash, so the result is a
                // Windows-style path.
                string appCollectionpath = path + @"\" + filename;
                var content = ConsolidatedApps(apps);
                File.WriteAllText(appCollectionpath, content);
            }
            catch (Exception e)
            {
                _amazonCoreService.WriteToFile("Error Creating AppStream Files " + e.Message + " " + DateTime.Now);
                _loggingService.CreateErrorLog("Error Creating AppStream Files", "AmazonAppStreamService", "CreateUserAppStreamAppCollectionCsv", LoggingSeverity.Error, e);
            }
        }

        private string ConsolidatedApps(List<DynamicAppDetails> apps)
        {
            string header = "Id,DisplayName,LaunchPath,IconData";
            // Splitting the header and joining it again with commas gives back the same header
            // text.
            string[] headers = header.Split(',');
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(string.Join(",", headers));
            foreach (var app in apps)
            {
                try
                {
                    builder.Append(app.Id);
                    builder.Append(",");
                    builder.Append(app.AppName);
                    builder.Append(",");
                    builder.Append(app.LaunchPath);
                    builder.Append(",");
                    builder.AppendLine(app.AppIconB64);
                }
                catch
                {
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Collects every fleet in the client's region by following NextToken until the service
        /// returns none. If the first page fails, the error is logged and an empty list is
        /// returned.
        /// </summary>
        private async Task<List<Fleet>> GetFleets(IAmazonAppStream client)
        {
            List<Fleet> fleets = new List<Fleet>();
            try
            {
                DescribeFleetsRequest request = new DescribeFleetsRequest();
                try
                {
                    var result = await client.DescribeFleetsAsync(request);
                    fleets.AddRange(result.Fleets);
                    while (result.NextToken != null)
                    {
                        try
                        {
                            DescribeFleetsRequest nextRequest = new DescribeFleetsRequest();
                            nextRequest.NextToken = result.NextToken;
                            result = await client.DescribeFleetsAsync(nextRequest);
                            fleets.AddRange(result.Fleets);
                        }
                        catch (Exception e)
                        {
                            _loggingService.CreateErrorLog(e.Message, "AmazonAppStreamService", "GetFleets", LoggingSeverity.Error, e);
                        }
                    }
                }
                catch (Exception e)
                {
                    _loggingService.CreateErrorLog(e.Message, "AmazonAppStreamService", "GetFleets", LoggingSeverity.Error, e);
                }
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog(e.Message, "AmazonAppStreamService", "GetFleets", LoggingSeverity.Error, e);
            }

            return fleets;
        }

        /// <summary>
        /// For each AppStream region, imports the daily session and application reports for the day
        /// two days back from the account's S3 bucket. Session lines become Session rows, and
        /// application lines become AppStreamApp rows and set Session.Application. A region is
        /// skipped when the newest stored Session already carries that day.
        /// </summary>
        public async Task ReadSessionFile(string accountId)
        {
            string bucketName = "";
            List<string> AwsRegions;
            string year;
            string month;
            string day;
            var present = DateTime.Now;
            // The report day is two days back, and AddDays handles month and year rollover. For
            // example, a run on the 1st of a month reads the report for the second-to-last day of
            // the month before. Month and day are zero-padded to two digits, so month 5 becomes
            // 05.
            var previousday = present.AddDays(-2);
            year = previousday.Year.ToString();
            month = previousday.Month.ToString("00");
            day = previousday.Day.ToString("00");
            AwsRegions = await _amazonCoreService.GetAwsAppStreamRegions();
            foreach (var region in AwsRegions)
            {
                // Each region gets its own context, which is disposed at the end of that
                // iteration.
                using var db = _contextFactory.CreateDbContext();
                var client = await _amazonS3Service.GetS3Client(accountId, region);
                var account = await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == accountId);
                // The bucket name comes from the stored account's AppStreamBucket, and the same
                // bucket is used for every region.
                bucketName = account.AppStreamBucket;
                string file = $"daily-session-report-{year}-{month}-{day}.csv";

                try
                {
                    var checkdone = false;
                    // The object key puts the report date both in the folder parts and in the file
                    // name, for example
                    // sessions/schedule=DAILY/year=YYYY/month=MM/day=DD/daily-session-report-YYYY-MM-DD.csv.
                    var latestfile = $"sessions/schedule=DAILY/year={year}/month={month}/day={day}/" + file;
                    // This check reads the newest row of the whole Sessions table, not filtered by
                    // account or region. It compares only calendar dates.
                    var latestSession = await db.Sessions.OrderByDescending(x => x.DateReceived).FirstOrDefaultAsync();
                    if (latestSession != null && latestSession.DateReceived.Date == previousday.Date)
                    {
                        checkdone = true;
                    }

                    // When the skip check is false, both the session import and the application
                    // import run for this region.
                    if (!checkdone)
                    {
                        try
                        {
                            GetObjectRequest request = new GetObjectRequest()
                                { BucketName = bucketName, Key = latestfile };


                            var sessions = new List<Models.Session>();
                            try
                            {
                                using (GetObjectResponse response3 = await client.GetObjectAsync(request))
                                using (Stream responseStream = response3.ResponseStream)
                                using (StreamReader reader = new StreamReader(responseStream))
                                {
                                    string title = response3.Metadata["x-amz-meta-title"];
                                    string contentType = response3.Headers["Content-Type"];
                                    string line;
                                    int i = 0;
                                    // The counter i marks the first line as the header, and that
                                    // line is never parsed.
                                    while ((line = reader.ReadLine()) != null)
                                    {
                                        if (i != 0)
                                        {
                                            try
                                            {
                                                // The line is split on every comma, and the
                                                // initializer below expects at least 29 fields,
                                                // indexed 0 to 28. A shorter line throws
                                                // IndexOutOfRangeException, which the per-line catch
                                                // logs before moving to the next line.
                                                string[] arrLine = line.Split(',');

                                                // DateReceived is taken from today's date minus two
                                                // days, at midnight, so it matches the date compared
                                                // in the skip check. Convert.ToDateTime parses with
                                                // the current culture. Convert.ToBoolean accepts
                                                // only true or false in any letter case, and
                                                // anything else makes the line fail. An empty field
                                                // 26 is stored as 0.
                                                Models.Session session = new Models.Session
                                                {
                                                    DateReceived = DateTime.Today.AddDays(-2),
                                                    user_session_id = arrLine[0],
                                                    aws_account_id = arrLine[1],
                                                    Region = arrLine[2],
                                                    session_start_time = Convert.ToDateTime(arrLine[3]),
                                                    session_end_time = Convert.ToDateTime(arrLine[4]),
                                                    session_duration_in_seconds = Convert.ToInt32(arrLine[5]),
                                                    user_id = arrLine[6],
                                                    user_arn = arrLine[7],
                                                    authentication_type = arrLine[8],
                                                    authentication_type_user_id = arrLine[9],
                                                    fleet_name = arrLine[10],
                                                    stack_name = arrLine[11],
                                                    instance_type = arrLine[12],
                                                    eni_private_ip_address = arrLine[13],
                                                    connected_at_least_once = Convert.ToBoolean(arrLine[14]),
                                                    client_ip_addresses = arrLine[15],
                                                    google_drive_enabled = Convert.ToBoolean(arrLine[16]),
                                                    one_drive_enabled = Convert.ToBoolean(arrLine[17]),
                                                    home_folders_storage_location = arrLine[18],
                                                    user_settings_clipboard_copy_from_local_device = arrLine[19],
                                                    user_settings_clipboard_copy_to_local_device = arrLine[20],
                                                    user_settings_file_upload = arrLine[21],
                                                    user_settings_file_download = arrLine[22],
                                                    user_settings_printing_to_local_device = arrLine[23],
                                                    application_settings_enabled = Convert.ToBoolean(arrLine[24]),
                                                    domain_joined = Convert.ToBoolean(arrLine[25]),
                                                    max_session_duration = !string.IsNullOrEmpty(arrLine[26]) ? Convert.ToInt32(arrLine[26]) : 0,
                                                    session_type = arrLine[27],
                                                    stream_view = arrLine[28]
                                                };
                                                sessions.Add(session);
                                                db.Sessions.Add(session);
                                                // Saving after every line means rows saved before a
                                                // failing line stay in the database even though
                                                // later lines are skipped.
                                                db.SaveChanges();
                                            }
                                            catch (Exception ex)
                                            {
                                                _amazonCoreService.WriteToFile(ex.Message + DateTime.Now.ToString());
                                                _loggingService.CreateErrorLog(ex.Message, "AmazonAppStreamService", "ReadSessionFile", LoggingSeverity.Error, ex);
                                            }
                                        }

                                        i++;
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        catch (AmazonS3Exception s3Exception)
                        {
                            _loggingService.CreateErrorLog(s3Exception.Message, "AmazonAppStreamService", "ReadSessionFile", LoggingSeverity.Error, s3Exception);
                        }
                        catch (Exception e)
                        {
                            _amazonCoreService.WriteToFile(e.Message + DateTime.Now);
                            _loggingService.CreateErrorLog(e.Message, "AmazonAppStreamService", "ReadSessionFile", LoggingSeverity.Error, e);
                        }

                        try
                        {
                            // The application report is read even when the session report failed
                            // or was missing, because that failure is caught above.
                            file = $"daily-app-report-{year}-{month}-{day}.csv";
                            latestfile = $"applications/schedule=DAILY/year={year}/month={month}/day={day}/" + file;
                            var request2 = new GetObjectRequest()
                                { BucketName = bucketName, Key = latestfile };

                            var apps = new List<AppStreamApp>();
                            // Unlike the session report, this download has no local catch, so a
                            // missing application report goes to the catch below and is logged
                            // there.
                            using (GetObjectResponse response2 = await client.GetObjectAsync(request2))
                            using (Stream responseStream2 = response2.ResponseStream)
                            using (StreamReader reader2 = new StreamReader(responseStream2))
                            {
                                string title = response2.Metadata["x-amz-meta-title"];
                                string contentType2 = response2.Headers["Content-Type"];
                                string line;
                                int i = 0;
                                while ((line = reader2.ReadLine()) != null)
                                {
                                    if (i != 0)
                                    {
                                        // Field 0 is the session id and field 1 is the application
                                        // name.
                                        var arrLine = line.Split(',');
                                        var listitem = new AppStreamApp
                                        {
                                            user_session_id = arrLine[0],
                                            application_name = arrLine[1]
                                        };
                                        try
                                        {
                                            // The newest Session row with this id is updated and
                                            // saved at once. When a session has several
                                            // application lines, the last line read decides the
                                            // stored Application value.
                                            var session = db.Sessions.OrderByDescending(x => x.DateReceived).FirstOrDefault(x => x.user_session_id == listitem.user_session_id);
                                            if (session != null)
                                            {
                                                session.Application = listitem.application_name;
                                                db.SaveChanges();
                                            }
                                        }
                                        catch
                                        {
                                        }

                                        // Every application line is kept, whether or not a Session
                                        // row matched it.
                                        apps.Add(listitem);
                                    }

                                    i++;
                                }
                            }

                            // The AppStreamApp rows are added only after the whole file has been
                            // read. If reading throws partway through, none of them are inserted,
                            // but Application updates already saved stay.
                            db.AppStreamApps.AddRange(apps);
                            db.SaveChanges();
                        }
                        catch (Exception e)
                        {
                            _amazonCoreService.WriteToFile(e.Message + DateTime.Now);
                            _loggingService.CreateErrorLog(e.Message, "AmazonAppStreamService", "ReadSessionFile", LoggingSeverity.Error, e);
                        }
                    }
                }
                catch (Exception e)
                {
                    // This region-level catch also covers failures of the skip-check query itself,
                    // and then the loop goes on to the next region.
                    _amazonCoreService.WriteToFile("Error Reading AppStream Sessions File for " + region + " " + e.Message + " " + DateTime.Now);
                    _loggingService.CreateErrorLog("Error Reading AppStream Sessions File for " + region, "AmazonAppStreamService", "ReadSessionFile", LoggingSeverity.Error, e);
                }
            }
        }

        /// <summary>
        /// Records one FleetUsage snapshot per fleet per AppStream region, holding the fleet's
        /// capacity counts and the current local time. GetValueOrDefault turns a count the API did
        /// not report into 0. One context serves all regions, and each snapshot is saved as soon as
        /// it is added.
        /// </summary>
        public async Task RecordFleetUsage(string accountId)
        {
            try
            {
                var AwsRegions = await _amazonCoreService.GetAwsAppStreamRegions();
                using var db = _contextFactory.CreateDbContext();
                foreach (var region in AwsRegions)
                {
                    // Client creation is outside the inner try, so a failure here goes to the
                    // outer catch and ends the loop for the remaining regions.
                    var client = await _clientFactory.CreateAppStreamClient(accountId, region);
                    try
                    {
                        // GetFleets logs its own errors and returns what it collected, so an API
                        // failure usually means fewer or no snapshots rather than an exception
                        // here.
                        var fleets = await GetFleets(client);
                        foreach (var fleet in fleets)
                        {
                            var newUsage = new FleetUsage
                            {
                                FleetName = fleet.Name,
                                AccountId = accountId,
                                Region = region,
                                Desired = fleet.ComputeCapacityStatus.Desired.GetValueOrDefault(),
                                Available = fleet.ComputeCapacityStatus.Available.GetValueOrDefault(),
                                Running = fleet.ComputeCapacityStatus.Running.GetValueOrDefault(),
                                InUse = fleet.ComputeCapacityStatus.InUse.GetValueOrDefault(),
                                Image = fleet.ImageName,
                                Date = DateTime.Now
                            };
                            db.FleetUsage.Add(newUsage);
                            db.SaveChanges();
                        }
                    }
                    catch (Exception e)
                    {
                        _loggingService.CreateErrorLog(e.Message, "AmazonAppStreamService", "RecordFleetUsage", LoggingSeverity.Error, e);
                    }
                }
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog(e.Message, "AmazonAppStreamService", "RecordFleetUsage", LoggingSeverity.Error, e);
            }
        }

        /// <summary>
        /// Refreshes AppGroupUsers from Active Directory for every app flagged DynamicApp or
        /// WorkSpaceApp. Nothing happens unless DynamicApps or Applications is enabled. The
        /// directory context is chosen by the same rule as in CreateAppStreamFiles. The catch sits
        /// outside the app loop, so an exception for one app stops the rest.
        /// </summary>
        public async Task SyncAppGroups()
        {
            try
            {
                using var db = _contextFactory.CreateDbContext();

                // If several configuration rows exist, the first one returned is used.
                var portalConfig = await db.PortalConfiguration.FirstOrDefaultAsync();
                if (!portalConfig.DynamicApps && !portalConfig.Applications)
                {
                    return;
                }

                var context = new PrincipalContext(ContextType.Domain, Environment.UserDomainName);
                if (!string.IsNullOrEmpty(portalConfig.ForestAccount) && !string.IsNullOrEmpty(portalConfig.ForestPassword) && !string.IsNullOrEmpty(portalConfig.AppStreamGrpContext))
                {
                    context = new PrincipalContext(ContextType.Domain, Environment.UserDomainName, portalConfig.AppStreamGrpContext, portalConfig.ForestAccount, portalConfig.ForestPasswordDecrypted);
                }

                var appStreamAppGroup = portalConfig.AppStreamAppGroup;

                // Retrieve all apps that are either DynamicApp or WorkSpaceApp
                var availableApps = await db.AvailableApps.Where(x => x.DynamicApp == true || x.WorkSpaceApp == true).ToListAsync();

                foreach (var app in availableApps)
                {
                    // Perform synchronization for each app
                    await SyncGroupMembers(app, context, db);
                }
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog(e.Message, "AmazonAppStreamService", "SyncAppGroups", LoggingSeverity.Error, e);
            }
        }

        /// <summary>
        /// Makes the AppGroupUsers rows for the app's group name match the group's direct members
        /// in Active Directory. Rows for users no longer in the group are removed, and members with
        /// no row are added. For example, rows corp\a and corp\b with members corp\b and corp\c
        /// remove corp\a and add corp\c. Removals and additions are committed by one
        /// SaveChangesAsync.
        /// </summary>
        private async Task SyncGroupMembers(AvailableApp app, PrincipalContext context, WsmContext db)
        {
            var group = GroupPrincipal.FindByIdentity(context, app.GroupName);
            // When the group cannot be found, the existing rows are left untouched and nothing is
            // saved.
            if (group == null)
            {
                return;
            }

            // Fetch users assigned to the app from AppGroupUsers table
            var assignedAppUsers = db.AppGroupUsers.Where(x => x.GroupName == app.GroupName).ToList();

            // Get the list of all members from the group in Active Directory
            var groupMembers = group.Members.Select(m => m.Context.Name.Split('.')[0] + "\\" + m.SamAccountName).ToList();

            // Identify users to remove (present in the database but not in the group)
            var usersToRemove = assignedAppUsers.Where(user => !groupMembers.Contains(user.UserName)).ToList();
            if (usersToRemove.Any())
            {
                db.AppGroupUsers.RemoveRange(usersToRemove); // Remove users from the database
            }

            // Identify users to add (present in the group but not in the database)
            var existingUserNames = assignedAppUsers.Select(x => x.UserName).ToList();
            // Except also removes duplicates from the member list, so one member is never added
            // twice in a run.
            var usersToAdd = groupMembers.Except(existingUserNames).Select(username => new AppGroupUser
            {
                UserName = username,
                GroupName = app.GroupName
            }).ToList();

            if (usersToAdd.Any())
            {
                await db.AppGroupUsers.AddRangeAsync(usersToAdd); // Add missing users to the database
            }

            // Save changes to the database
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Runs UpdateFleetsForAccount for each AppStream-enabled account in turn. There is no
        /// catch here, so an exception that escapes one account stops the remaining accounts and
        /// reaches the caller.
        /// </summary>
        public async Task UpdateFleets()
        {
            using var db = _contextFactory.CreateDbContext();
            var accounts = await db.AWSAccounts.Where(x => x.AppStream == true).Select(x => x.AccountId).ToListAsync();
            foreach (var account in accounts)
            {
                await UpdateFleetsForAccount(account);
            }
        }

        /// <summary>
        /// Refreshes the Fleets table for one account with a mark-and-sweep. For each region, the
        /// stored fleets are flagged Remove, the fleets are fetched from AppStream, and each
        /// fetched fleet is upserted by Arn with its flag cleared. Rows still flagged are then
        /// deleted.
        /// </summary>
        public async Task UpdateFleetsForAccount(string accountId)
        {
            var regions = await _amazonCoreService.GetAwsAppStreamRegions();

            List<Fleet> awsFleets = new List<Fleet>();

            foreach (var region in regions)
            {
                //Mark all for deletion. Any remaining after the sync will be removed.
                using (var db = _contextFactory.CreateDbContext())
                {
                    // The flags are saved before AppStream is called, so they stay in the database
                    // even when the fetch below fails.
                    var fleets = await db.Fleets.Where(x => x.AccountID == accountId && x.Region == region).ToListAsync();
                    foreach (var fleet in fleets)
                    {
                        fleet.Remove = true;
                    }

                    await db.SaveChangesAsync();
                }

                try
                {
                    var client = await _clientFactory.CreateAppStreamClient(accountId, region);

                    DescribeFleetsRequest request = new DescribeFleetsRequest();
                    try
                    {
                        var result = await client.DescribeFleetsAsync(request);
                        awsFleets.AddRange(result.Fleets);
                        try
                        {
                            // Paging stops on an empty token as well as a null one.
                            while (!string.IsNullOrEmpty(result.NextToken))
                            {
                                DescribeFleetsRequest nextRequest = new DescribeFleetsRequest();
                                nextRequest.NextToken = result.NextToken;
                                result = await client.DescribeFleetsAsync(nextRequest);
                                awsFleets.AddRange(result.Fleets);
                            }
                        }
                        catch (Exception e)
                        {
                            _loggingService.CreateErrorLog(e.Message, "AmazonAppStreamService", "UpdateFleetsForAccount", LoggingSeverity.Error, e);
                        }
                    }
                    catch (Exception e)
                    {
                        _loggingService.CreateErrorLog(e.Message, "AmazonAppStreamService", "UpdateFleetsForAccount", LoggingSeverity.Error, e);
                    }
                }
                catch (Exception e)
                {
                    _loggingService.CreateErrorLog(e.Message, "AmazonAppStreamService", "UpdateFleetsForAccount", LoggingSeverity.Error, e);
                }

                try
                {
                    if (awsFleets != null)
                    {
                        foreach (var awsFleet in awsFleets)
                        {
                            using (var db = _contextFactory.CreateDbContext())
                            {
                                // Arn is the match key, so a fleet is found again even if its
                                // display name or description changed.
                                var fleet = db.Fleets.FirstOrDefault(x => x.Arn == awsFleet.Arn);
                                if (fleet != null)
                                {
                                    // Only the state, the capacity counts, the update time and the
                                    // Remove flag are refreshed on an existing row. Name, image
                                    // and instance type are set only when the row is created.
                                    fleet.UpdateTime = DateTime.Now;
                                    fleet.Remove = false;
                                    fleet.Status = awsFleet.State;
                                    fleet.Available = awsFleet.ComputeCapacityStatus.Available;
                                    fleet.Desired = awsFleet.ComputeCapacityStatus.Desired;
                                    fleet.InUse = awsFleet.ComputeCapacityStatus.InUse;
                                    fleet.Running = awsFleet.ComputeCapacityStatus.Running;
                                    db.SaveChanges();
                                }
                                else
                                {
                                    fleet = new Models.Fleet
                                    {
                                        AccountID = accountId,
                                        Region = region,
                                        Arn = awsFleet.Arn,
                                        CreatedTime = awsFleet.CreatedTime.GetValueOrDefault(),
                                        Description = awsFleet.Description,
                                        FleetType = awsFleet.FleetType,
                                        DisplayName = awsFleet.DisplayName,
                                        ImageName = awsFleet.ImageName,
                                        InstanceType = awsFleet.InstanceType,
                                        Name = awsFleet.Name,
                                        UpdateTime = DateTime.Now,
                                        Status = awsFleet.State,
                                        Available = awsFleet.ComputeCapacityStatus.Available,
                                        Desired = awsFleet.ComputeCapacityStatus.Desired,
                                        InUse = awsFleet.ComputeCapacityStatus.InUse,
                                        Running = awsFleet.ComputeCapacityStatus.Running,
                                        Remove = false
                                    };
                                    db.Fleets.Add(fleet);
                                    db.SaveChanges();
                                }

                                //Remove all marked for deletion
                                var fleetsToRemove = db.Fleets.Where(x => x.Remove == true);
                                db.Fleets.RemoveRange(fleetsToRemove);
                                db.SaveChanges();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _loggingService.CreateErrorLog(e.Message, "AmazonAppStreamService", "UpdateFleetsForAccount", LoggingSeverity.Error, e);
                }
            }
        }

        /// <summary>
        /// Records a fleet usage snapshot for each AppStream-enabled account. RecordFleetUsage logs
        /// its own errors, so a failing account usually does not stop the others.
        /// </summary>
        public async Task UpdateFleetUsage()
        {
            using var db = _contextFactory.CreateDbContext();

            var accounts = await db.AWSAccounts.Where(x => x.AppStream == true).Select(x => x.AccountId).ToListAsync();
            foreach (var account in accounts)
            {
                await RecordFleetUsage(account);
            }
        }

        /// <summary>
        /// Imports the daily S3 session and application reports for each AppStream-enabled account,
        /// one account at a time.
        /// </summary>
        public async Task UpdateSessionData()
        {
            using var db = _contextFactory.CreateDbContext();

            var accounts = await db.AWSAccounts.Where(x => x.AppStream == true).Select(x => x.AccountId).ToListAsync();
            foreach (var account in accounts)
            {
                await ReadSessionFile(account);
            }
        }

        /// <summary>
        /// Pairs each fleet with its associated stack for every AppStream-enabled account and every
        /// region in the Regions table, rather than the region list used by the background jobs. A
        /// fleet is left out when it has no associated stack or when that stack is not in the
        /// region's stack listing. A failure in one region is logged and the next region is tried.
        /// Pairs already added for that region are kept.
        /// </summary>
        public async Task<AppStreamFleetStackCollection> GetFleetStacks()
        {
            List<Fleet> fleets = new List<Fleet>();
            List<Stack> stacks = new List<Stack>();
            AppStreamFleetStackCollection collection = new AppStreamFleetStackCollection()
            {
                FleetStacks = new List<AppStreamFleetStack>()
            };

            using (var db = _contextFactory.CreateDbContext())
            {
                var accounts = db.AWSAccounts.Where(x => x.AppStream == true).Select(x => x.AccountId).ToList();
                var regions = db.Regions.Select(x => x.SystemName).ToList();
                foreach (var account in accounts)
                {
                    foreach (var region in regions)
                    {
                        // Each region's fleets are paired with that region's stacks only.
                        fleets.Clear();
                        stacks.Clear();
                        try
                        {
                            IAmazonAppStream appStreamClient = await _clientFactory.CreateAppStreamClient(account, region);

                            // Retrieve all the fleets
                            DescribeFleetsRequest regionFleetsRequest = new DescribeFleetsRequest();
                            // The first request goes out without a token. The loop repeats while
                            // the service hands back a non-null NextToken, so every page is
                            // collected.
                            do
                            {
                                var regionFleetsResponse = await appStreamClient.DescribeFleetsAsync(regionFleetsRequest);
                                if (regionFleetsResponse != null)
                                {
                                    fleets.AddRange(regionFleetsResponse.Fleets);
                                }

                                regionFleetsRequest.NextToken = regionFleetsResponse.NextToken;
                            } while (regionFleetsRequest.NextToken != null);

                            // Retrieve all the stacks
                            DescribeStacksRequest regionStacksRequest = new DescribeStacksRequest();
                            do
                            {
                                var regionStacksResponse = await appStreamClient.DescribeStacksAsync(regionStacksRequest);
                                if (regionStacksResponse.Stacks != null)
                                {
                                    stacks.AddRange(regionStacksResponse.Stacks);
                                }

                                regionStacksRequest.NextToken = regionStacksResponse.NextToken;
                            } while (regionStacksRequest.NextToken != null);

                            // Iterate over each fleet and fetch the stack using ListAssociatedStacks
                            foreach (var fleet in fleets)
                            {
                                ListAssociatedStacksRequest listAssociatedStacksRequest = new ListAssociatedStacksRequest
                                {
                                    FleetName = fleet.Name
                                };
                                // One ListAssociatedStacks call is made per fleet, so the cost of
                                // the call grows with the number of fleets.
                                var listAssociatedStacksResponse = await appStreamClient.ListAssociatedStacksAsync(listAssociatedStacksRequest);

                                if (listAssociatedStacksResponse.Names != null && listAssociatedStacksResponse.Names.Any())
                                {
                                    // There can be multiple stacks associated with a fleet, but typically there's only one.
                                    var stackName = listAssociatedStacksResponse.Names.FirstOrDefault();

                                    // The stack object is looked up by name in this region's
                                    // listing, which is why the stack list is cleared and reloaded
                                    // for each region.
                                    Stack stack = stacks.FirstOrDefault(x => x.Name == stackName);
                                    if (stack != null)
                                    {
                                        collection.FleetStacks.Add(
                                            new AppStreamFleetStack
                                            {
                                                Fleet = fleet,
                                                Stack = stack,
                                                Account = account,
                                                Region = region
                                            });
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _loggingService.CreateErrorLog("Error fetching fleet description: " + ex.Message, "AmazonAppStreamService", "GetFleetsStacks", LoggingSeverity.Error, ex);
                        }
                    }
                }

                // The collection is returned from inside the using block, so the context is
                // disposed only after the return value has been produced.
                return collection;
            }
        }

        /// <summary>
        /// Refreshes Fleets, then polls the live sessions of every fleet in every AppStream-enabled
        /// account and Regions row. It prices each session, marks stored open sessions that
        /// AppStream no longer lists as ended, and inserts sessions not yet stored. There is no
        /// catch, and this method saves nothing itself until polling has finished for every account
        /// and region, so a polling exception leaves AppStreamSessions unchanged.
        /// </summary>
        public async Task UpdateAppStreamSessionData()
        {
            await UpdateFleets();
            List<AppStreamSession> currentSessions = new List<AppStreamSession>();

            using (var db = _contextFactory.CreateDbContext())
            {
                var accounts = await db.AWSAccounts.Where(x => x.AppStream == true).Select(x => x.AccountId).ToListAsync();
                var regions = await db.Regions.Select(x => x.SystemName).ToListAsync();
                // One pricing helper shares this context for the whole run.
                var pricingHelper = new AppStreamSessionPricingHelper(db);
                foreach (var account in accounts)
                {
                    foreach (var region in regions)
                    {
                        IAmazonAppStream appStreamClient = await _clientFactory.CreateAppStreamClient(account, region);
                        List<Fleet> fleets = new List<Fleet>();
                        DescribeFleetsRequest fleetRequest = new DescribeFleetsRequest();
                        do
                        {
                            var fleetResponse = await appStreamClient.DescribeFleetsAsync(fleetRequest);
                            if (fleetResponse.Fleets != null)
                            {
                                fleets.AddRange(fleetResponse.Fleets);
                            }

                            fleetRequest.NextToken = fleetResponse.NextToken;
                        } while (fleetRequest.NextToken != null);

                        foreach (Fleet fleet in fleets)
                        {
                            var stackRequest = new ListAssociatedStacksRequest()
                            {
                                FleetName = fleet.Name
                            };
                            var stackResult = await appStreamClient.ListAssociatedStacksAsync(stackRequest);
                            // DescribeSessions needs both a fleet name and a stack name, so a
                            // fleet with no associated stack contributes no sessions. Only the
                            // first associated stack is used.
                            var stack = stackResult.Names.FirstOrDefault();
                            if (!string.IsNullOrEmpty(stack))
                            {
                                var requestSessions = new DescribeSessionsRequest()
                                {
                                    FleetName = fleet.Name,
                                    StackName = stack
                                };

                                List<Session> fleetSessions = new List<Session>();
                                DescribeSessionsResponse response;
                                do
                                {
                                    response = await appStreamClient.DescribeSessionsAsync(requestSessions);
                                    if (response.Sessions != null)
                                    {
                                        fleetSessions.AddRange(response.Sessions);
                                    }

                                    requestSessions.NextToken = response.NextToken;
                                } while (requestSessions.NextToken != null);

                                // Instance type and image come from the fleet, because the session
                                // object does not carry them. A missing start or expiry time
                                // becomes DateTime.MinValue.
                                var results = fleetSessions.Select(x => new AppStreamSession
                                    {
                                        Account = account,
                                        Region = region,
                                        SessionId = x.Id,
                                        FleetName = x.FleetName,
                                        StackName = x.StackName,
                                        InstanceType = fleet.InstanceType,
                                        ImageName = fleet.ImageName,
                                        UserId = x.UserId,
                                        StartTime = x.StartTime.GetValueOrDefault(),
                                        ExpirationTime = x.MaxExpirationTime.GetValueOrDefault(),
                                        ConnectionState = x.ConnectionState,
                                        InstanceId = x.InstanceId
                                    })
                                    .ToList();
                                // currentSessions holds the same objects as results, so the prices
                                // set in the loop below end up on the entities that are inserted
                                // later.
                                currentSessions.AddRange(results);

                                foreach (var session in results)
                                {
                                    // PriceId and IsRds are set only when a compute price was
                                    // found. Otherwise they keep their defaults.
                                    var pricingResult = await pricingHelper.AttachPriceAndComputeAsync(session, appStreamClient);
                                    if (pricingResult.ComputePrice != null)
                                    {
                                        session.PriceId = pricingResult.ComputePrice.Id;
                                        session.IsRds = pricingResult.IsWindows;
                                    }
                                }
                            }
                        }
                    }
                }

                // Handle Sessions that are no longer active
                var openSessions = await db.AppStreamSessions.Where(x => x.SessionEndedTime == null).ToArrayAsync();
                // A stored open session is closed when its id is absent from this poll's results.
                // Its end time is the moment it was found missing, not the real disconnect time.
                // For example, a session that started at 09:00 and was found missing at 11:30 gets
                // DurationHours 2.5.
                for (var i = 0; i < openSessions.Length; i++)
                {
                    var openSession = openSessions[i];
                    if (currentSessions.FirstOrDefault(x => x.SessionId == openSession.SessionId) == null)
                    {
                        openSession.SessionEndedTime = DateTime.Now;
                        openSession.ConnectionState = "DISCONNECTED";
                        openSession.DurationHours = (openSession.SessionEndedTime.Value).Subtract(openSession.StartTime).TotalHours;
                    }
                }

                // Closures are saved before any inserts, so a session that is both stored and live
                // is never closed and re-added in the same run.
                await db.SaveChangesAsync();

                // Add any new active sessions
                foreach (var session in currentSessions)
                {
                    // Only sessions with no stored row are inserted. Rows already stored are not
                    // refreshed, so their ConnectionState stays as it was first recorded until
                    // they are closed.
                    if (await db.AppStreamSessions.FirstOrDefaultAsync(x => x.SessionId == session.SessionId) == null)
                    {
                        session.CreationDate = DateTime.Now;
                        await db.AddAsync(session);
                    }
                }

                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Starts the named fleet in the given account and region. Errors are logged and then
        /// rethrown, so the caller sees the failure.
        /// </summary>
        public async Task StartFleet(string accountId, string region, string fleetName)
        {
            try
            {
                var client = await _clientFactory.CreateAppStreamClient(accountId, region);
                StartFleetRequest request = new StartFleetRequest
                {
                    Name = fleetName
                };
                await client.StartFleetAsync(request);
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog(e.Message, "AmazonAppStreamService", "StartFleet", LoggingSeverity.Error, e);
                throw;
            }
        }

        /// <summary>
        /// Stops the named fleet in the given account and region. Errors are logged and then
        /// rethrown, so the caller sees the failure.
        /// </summary>
        public async Task StopFleet(string accountId, string region, string fleetName)
        {
            try
            {
                var client = await _clientFactory.CreateAppStreamClient(accountId, region);
                StopFleetRequest request = new StopFleetRequest
                {
                    Name = fleetName
                };
                await client.StopFleetAsync(request);
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog(e.Message, "AmazonAppStreamService", "StopFleet", LoggingSeverity.Error, e);
                throw;
            }
        }

        /// <summary>
        /// Reads only the stored row, not AppStream, and returns null when no row has this session
        /// id.
        /// </summary>
        public async Task<AppStreamSession?> GetSession(string sessionId)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.AppStreamSessions.FirstOrDefaultAsync(x => x.SessionId == sessionId);
            }
        }

        /// <summary>
        /// Asks AppStream for the one named fleet and returns the first fleet in the response, or
        /// null when the list is empty. Exceptions are passed to the caller.
        /// </summary>
        public async Task<Fleet?> GetFleet(string fleetName, string account, string region)
        {
            var client = await _clientFactory.CreateAppStreamClient(account, region);
            var request = new DescribeFleetsRequest
            {
                Names = new List<string>() { fleetName }
            };
            var result = await client.DescribeFleetsAsync(request);
            return result.Fleets.FirstOrDefault();
        }

        /// <summary>
        /// Returns the private images from one DescribeImages response for the given account and
        /// region.
        /// </summary>
        public async Task<List<Image>> GetRegionImages(string account, string region)
        {
            var client = await _clientFactory.CreateAppStreamClient(account, region);
            var request = new DescribeImagesRequest

            {
                Type = "PRIVATE"
            };
            var result = await client.DescribeImagesAsync(request);
            return result.Images;
        }

        /// <summary>
        /// Sends the caller's request unchanged to the given account and region. The response is
        /// discarded, and exceptions are passed to the caller.
        /// </summary>
        public async Task UpdateFleet(UpdateFleetRequest request, string account, string region)
        {
            var client = await _clientFactory.CreateAppStreamClient(account, region);
            var result = await client.UpdateFleetAsync(request);
        }

        /// <summary>
        /// Builds live, unsaved session DTOs for one fleet straight from AppStream, without any
        /// price. An empty list is returned when the fleet has no associated stack or when any call
        /// fails, in which case the error is logged.
        /// </summary>
        public async Task<List<AppStreamSession>> GetActiveFleetSessions(string fleetName, string account, string region)
        {
            var results = new List<AppStreamSession>();
            try
            {
                var client = await _clientFactory.CreateAppStreamClient(account, region);
                var listAssociatedStacksRequest = new ListAssociatedStacksRequest
                {
                    FleetName = fleetName
                };
                var listAssociatedStacksResult = await client.ListAssociatedStacksAsync(listAssociatedStacksRequest);
                var stack = listAssociatedStacksResult.Names.FirstOrDefault();
                if (string.IsNullOrEmpty(stack))

                {
                    return results;
                }

                var describeSessionsRequest = new DescribeSessionsRequest
                {
                    FleetName = fleetName,
                    StackName = stack
                };
                List<Session> sessions = new List<Session>();
                DescribeSessionsResponse response;
                do
                {
                    response = await client.DescribeSessionsAsync(describeSessionsRequest);
                    if (response.Sessions != null)
                    {
                        sessions.AddRange(response.Sessions);
                    }

                    describeSessionsRequest.NextToken = response.NextToken;
                } while (describeSessionsRequest.NextToken != null);

                // The fleet is fetched only to fill in instance type and image. If it comes back
                // null, the null-conditional operators leave those two fields null.
                var fleetDetails = await GetFleet(fleetName, account, region);

                results = sessions.Select(x => new AppStreamSession
                    {
                        Account = account,
                        Region = region,
                        SessionId = x.Id,
                        FleetName = x.FleetName,
                        StackName = x.StackName,
                        InstanceType = fleetDetails?.InstanceType,
                        InstanceId = x.InstanceId,
                        ImageName = fleetDetails?.ImageName,
                        UserId = x.UserId,
                        StartTime = x.StartTime.GetValueOrDefault(),
                        ExpirationTime = x.MaxExpirationTime.GetValueOrDefault(),
                        ConnectionState = x.ConnectionState
                    })
                    .ToList();
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog(e.Message, "AmazonAppStreamService", "GetActiveFleetSessions", LoggingSeverity.Error, e);
            }

            return results;
        }

        /// <summary>
        /// Returns the stored snapshots for one fleet in one account and region, with both period
        /// ends inclusive, oldest first.
        /// </summary>
        public async Task<List<FleetUsage>> GetFleetHistory(string fleetName, string account, string region, DateTime periodStart, DateTime periodEnd)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.FleetUsage.Where(x => x.FleetName == fleetName && x.AccountId == account && x.Region == region && x.Date >= periodStart && x.Date <= periodEnd).OrderBy(x => x.Date).ToListAsync();
            }
        }

        /// <summary>
        /// Totals each user's hours and cost on one fleet for sessions that started in the given
        /// month. The window runs from 00:00:00 on the 1st to 23:59:59 on the last day, and
        /// DaysInMonth takes care of month length and leap-year February.
        /// </summary>
        public async Task<List<AppStreamUserSessionUsage>> GetFleetUserSessionUsage(int year, int month, string fleetName, string account, string region)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var from = new DateTime(year, month, 1);
                var to = new DateTime(year, month, DateTime.DaysInMonth(year, month), 23, 59, 59);

                // The per-user RDS fee is the non-BYOL User Fee row for the region, or zero when
                // no such row exists.
                var result = await db.WorkSpacePricing.FirstOrDefaultAsync(x => x.Byol == false && x.BundleName == "User Fee" && x.Region == region);
                decimal rdsPricePerUnit = result?.PricePerUnit ?? decimal.Zero;
                var sessions = await db.AppStreamSessions.Where(s =>
                            s.FleetName == fleetName &&
                            s.Account == account &&
                            s.Region == region &&
                            s.StartTime >= from &&
                            s.StartTime <= to)
                        .GroupBy(s => new { s.UserId, s.FleetName })
                        .Select(g => new AppStreamUserSessionUsage
                        {
                            UserId = g.Key.UserId,
                            FleetName = g.Key.FleetName,
                            TotalDuration = g.Sum(y => y.DurationHours),
                            TotalPrice = g.Sum(y => y.Price.PricePerUnitUsd * (decimal)y.DurationHours),
                            RdsPrice = g.Any(y => y.IsRds) ? rdsPricePerUnit : 0m,
                            UsesRds = g.Any(y => y.IsRds) ? true : false
                        })
                        .OrderByDescending(x => x.TotalDuration)
                        .ToListAsync();
                return sessions;
            }
        }

        /// <summary>
        /// Returns snapshots for the fleet name from block through block plus 60 minutes, both ends
        /// inclusive, newest first. Rows from every account and region with that fleet name are
        /// included.
        /// </summary>
        public async Task<List<FleetUsage>> GetHourBlockFleetHistory(DateTime block, string fleetName)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.FleetUsage.OrderByDescending(x => x.Date).Where(x => x.FleetName == fleetName && x.Date >= block && x.Date <= block.AddMinutes(60)).ToListAsync();
            }
        }

        /// <summary>
        /// Ends a live session, finding its account and region from the stored row. Returns false
        /// when the session is not stored, when AppStream answers with anything other than OK, or
        /// when any call throws. On success the acting username is logged. The stored row is not
        /// changed here, and UpdateAppStreamSessionData closes it once AppStream stops listing the
        /// session.
        /// </summary>
        public async Task<bool> ExpireSession(string id, string username)
        {
            try
            {
                await using var _dbcontext = _contextFactory.CreateDbContext();
                var session = await _dbcontext.AppStreamSessions.FirstOrDefaultAsync(x => x.SessionId == id);
                if (session == null)
                {
                    return false;
                }

                var client = await _clientFactory.CreateAppStreamClient(session.Account, session.Region);

                var expireRequest = new ExpireSessionRequest
                {
                    SessionId = id
                };

                var response = await client.ExpireSessionAsync(expireRequest);

                if (response.HttpStatusCode != System.Net.HttpStatusCode.OK)
                {
                    return false;
                }

                _loggingService.CreateLog("Expire Session", "Expire Session", id, session.UserId, username, LoggingSeverity.Information, "AmazonAppStreamService", "ExpireSession");
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog("Error expiring session", "AmazonAppStreamService", "ExpireSession", LoggingSeverity.Error, e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Counts stored rows marked CONNECTED and not ended that started on today's local date.
        /// Sessions that started earlier are not counted even if they are still open.
        /// </summary>
        public async Task<int> ConnectedUsersCount()
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.AppStreamSessions.Where(x => x.ConnectionState == "CONNECTED" && x.SessionEndedTime == null && x.StartTime.Date == DateTime.Today).CountAsync();
        }

        /// <summary>
        /// Counts stored sessions, comparing dates only. A from value keeps sessions that started
        /// on or after that day. A to value keeps sessions that are still open or that ended on or
        /// before that day. With both values null, every session is counted.
        /// </summary>
        public async Task<int> SessionsByDate(DateTime? from, DateTime? to)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                // Start with the base query
                IQueryable<AppStreamSession> query = db.AppStreamSessions.AsQueryable();

                // Apply "from" date filter if provided
                if (from.HasValue)
                {
                    query = query.Where(x => x.StartTime.Date >= from.Value.Date);
                }

                // Apply "to" date filter if provided
                if (to.HasValue)
                {
                    query = query.Where(x => x.SessionEndedTime == null || x.SessionEndedTime.Value.Date <= to.Value.Date);
                }

                // Retrieve and return the sessions
                return await query.CountAsync();
            }
        }

        /// <summary>
        /// Uses the same date filters as SessionsByDate and sums hours times price per unit over
        /// the matching sessions, using the DurationHours stored on each row.
        /// </summary>
        public async Task<decimal> GetTotalCostByDate(DateTime? from, DateTime? to)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                // Start with the base query
                IQueryable<AppStreamSession> query = db.AppStreamSessions.AsQueryable();

                // Apply "from" date filter if provided
                if (from.HasValue)
                {
                    query = query.Where(x => x.StartTime.Date >= from.Value.Date);
                }

                // Apply "to" date filter if provided
                if (to.HasValue)
                {
                    query = query.Where(x => x.SessionEndedTime == null || x.SessionEndedTime.Value.Date <= to.Value.Date);
                }

                // Sum the cost of the matching sessions
                return await query.SumAsync(x => (decimal)x.DurationHours * x.Price.PricePerUnitUsd);
            }
        }

        /// <summary>
        /// Aggregates ended sessions into hours and cost per group and instance type, after
        /// optional account, region and date filters. Sessions are left-joined to AppStreamApps by
        /// session id, so each session yields one row per recorded application, or one row with a
        /// null name when it has none.
        /// </summary>
        public async Task<WsmPaginatedResponse<AppStreamPricingDto>> AppStreamPricing(PricingRequest request)
        {
            var model = new WsmPaginatedResponse<AppStreamPricingDto>();
            using var _dbcontext = _contextFactory.CreateDbContext();
            IQueryable<AppStreamSession> sessions = _dbcontext.AppStreamSessions
                .Where(x => x.SessionEndedTime != null);

            if (!string.IsNullOrEmpty(request.Filter.Account))
            {
                sessions = sessions.Where(x => x.Account == request.Filter.Account);
            }

            if (!string.IsNullOrEmpty(request.Filter.Region))
            {
                sessions = sessions.Where(x => x.Region == request.Filter.Region);
            }

            if (request.Filter.DateFrom.HasValue)
            {
                // DateFrom is compared as given, so any time part on it affects which start dates
                // pass.
                sessions = sessions.Where(x => x.StartTime.Date >= request.Filter.DateFrom.Value);
            }

            if (request.Filter.DateTo.HasValue)
            {
                sessions = sessions.Where(x => x.SessionEndedTime == null || x.SessionEndedTime.Value.Date <= request.Filter.DateTo.Value);
            }


            var sessionApps = sessions.GroupJoin(
                    _dbcontext.AppStreamApps,
                    session => session.SessionId,
                    app => app.user_session_id,
                    (session, appJoin) => new { session, appJoin })
                .SelectMany(
                    x => x.appJoin.DefaultIfEmpty(),
                    (x, app) => new
                    {
                        Session = x.session, ApplicationName = app != null ? app.application_name : null
                    });

            // The grouping value follows the requested dimension, and any other value groups by
            // account. Instance type is always part of the key, so each instance type gets its own
            // row.
            var grouped = request.Filter.GroupBy switch
            {
                PricingGroupBy.Region => sessionApps.GroupBy(x => new { GroupValue = x.Session.Region, x.Session.InstanceType }),
                PricingGroupBy.Fleet => sessionApps.GroupBy(x => new { GroupValue = x.Session.FleetName, x.Session.InstanceType }),
                PricingGroupBy.User => sessionApps.GroupBy(x => new { GroupValue = x.Session.UserId, x.Session.InstanceType }),
                PricingGroupBy.Application => sessionApps.GroupBy(x => new { GroupValue = x.ApplicationName, x.Session.InstanceType }),
                _ => sessionApps.GroupBy(x => new { GroupValue = x.Session.Account, x.Session.InstanceType })
            };

            var pricingQuery = grouped.Select(g => new AppStreamPricingDto
            {
                GroupBy = g.Key.GroupValue,
                InstanceType = g.Key.InstanceType,
                Hours = g.Sum(x => x.Session.DurationHours).ToString("F2"),
                Cost = g.Sum(x => (decimal)x.Session.DurationHours * x.Session.Price.PricePerUnitUsd).ToString("C")
            });


            // Both counts are of filtered sessions before the application join and grouping, not
            // of the grouped rows returned. The page number is only echoed back.
            model.TotalRecords = sessions.Count();
            model.RecordsDisplayed = sessions.Count();
            model.PageNumber = request.PageNumber;
            model.Result = await pricingQuery.ToListAsync();
            return model;
        }


        /// <summary>
        /// Returns one page of stored sessions, newest start first, after optional free-text,
        /// account, region, connection state and date filters. The search matches when any one of
        /// eight text columns contains the term.
        /// </summary>
        public async Task<WsmPaginatedResponse<AppStreamSessionDto>> AppStreamSessions(SessionsRequest request)
        {
            WsmPaginatedResponse<AppStreamSessionDto> model = new WsmPaginatedResponse<AppStreamSessionDto>();
            using (var dbNew = _contextFactory.CreateDbContext())
            {
                IQueryable<AppStreamSession> queryable = dbNew.AppStreamSessions.AsQueryable();

                if (!string.IsNullOrEmpty(request.Filter.Search))
                {
                    queryable = queryable.Where(a => a.Account.Contains(request.Filter.Search)
                                                     || a.Region.Contains(request.Filter.Search)
                                                     || a.ConnectionState.Contains(request.Filter.Search)
                                                     || a.UserId.Contains(request.Filter.Search)
                                                     || a.FleetName.Contains(request.Filter.Search)
                                                     || a.StackName.Contains(request.Filter.Search)
                                                     || a.ImageName.Contains(request.Filter.Search)
                                                     || a.InstanceType.Contains(request.Filter.Search));
                }

                if (!string.IsNullOrEmpty(request.Filter.Account))
                {
                    queryable = queryable.Where(a => a.Account == request.Filter.Account);
                }

                if (!string.IsNullOrEmpty(request.Filter.Region))
                {
                    queryable = queryable.Where(a => a.Region == request.Filter.Region);
                }

                if (!string.IsNullOrEmpty(request.Filter.ConnectionState))
                {
                    queryable = queryable.Where(a => a.ConnectionState == request.Filter.ConnectionState);
                }

                if (request.Filter.DateFrom.HasValue)
                {
                    queryable = queryable.Where(x => x.StartTime.Date >= request.Filter.DateFrom.Value);
                }

                if (request.Filter.DateTo.HasValue)
                {
                    queryable = queryable.Where(x => x.SessionEndedTime == null || x.SessionEndedTime.Value.Date <= request.Filter.DateTo.Value);
                }

                queryable = queryable.OrderByDescending(x => x.StartTime);

                // The total is counted on the filtered query before paging, so it covers all
                // matches and not just this page.
                model.TotalRecords = queryable.Count();
                model.RecordsDisplayed = request.RecordsDisplayed;
                model.PageNumber = request.PageNumber;
                // PageNumber is 1-based. For example, page 3 with 25 records per page skips 50
                // rows and takes 25. The date strings use the current culture's short formats. EF
                // Core runs the static BuildInstanceLink call on the client, because it appears in
                // the final projection.
                model.Result = await queryable
                    .Skip((request.PageNumber - 1) * request.RecordsDisplayed)
                    .Take(request.RecordsDisplayed)
                    .Select(x => new AppStreamSessionDto
                    {
                        SessionId = x.SessionId,
                        FleetName = x.FleetName,
                        StackName = x.StackName,
                        UserId = x.UserId,
                        CreationDate = x.CreationDate,
                        StartTime = x.StartTime.ToShortDateString() + " " + x.StartTime.ToShortTimeString(),
                        ExpirationTime = x.ExpirationTime,
                        InstanceType = x.InstanceType,
                        ImageName = x.ImageName,
                        Account = x.Account,
                        Region = x.Region,
                        PriceId = x.PriceId,
                        DurationHours = x.DurationHours,
                        ConnectionState = x.ConnectionState,
                        InstanceId = string.IsNullOrEmpty(x.InstanceId) ? "" : BuildInstanceLink(x.InstanceId, x.UserId, x.SessionId, x.StartTime),
                        SessionEndedTime = x.SessionEndedTime.HasValue ? x.SessionEndedTime.Value.ToShortDateString() + " " + x.SessionEndedTime.Value.ToShortTimeString() : string.Empty
                    }).ToListAsync();
            }

            return model;
        }

        /// <summary>
        /// Builds an HTML anchor whose onclick calls ViewSessionByInstance with the instance id,
        /// user id, session id and the start date as yyyy-MM-dd. A null argument becomes an empty
        /// string.
        /// </summary>
        private static string BuildInstanceLink(string instanceId, string userId, string sessionId, DateTime startTime)
        {
            // Each value is JavaScript-encoded first and HTML-encoded second. It sits inside a
            // JavaScript string literal within an HTML attribute, and the browser HTML-decodes the
            // attribute before running the script.
            string Arg(string value) => HtmlEncoder.Default.Encode(JavaScriptEncoder.Default.Encode(value ?? string.Empty));
            // The visible link text is only HTML-encoded, because it is element content and not
            // part of the script.
            return "<a href=\"#\" onclick=\"ViewSessionByInstance('" + Arg(instanceId) + "', '" + Arg(userId) + "', '" + Arg(sessionId) + "', '" + startTime.ToString("yyyy-MM-dd") + "')\">" + HtmlEncoder.Default.Encode(instanceId ?? string.Empty) + "</a>";
        }
    }
}
