/*
 * Seeds the identity and application database with starting data at startup: a SuperAdmin role and
 * user, a default tenant, a default bundle filter row, a set of email templates and a single
 * region row. Each table seeder opens its own context from the factory, checks for existing rows
 * and adds only what is missing, so running it again changes nothing once data exists. The
 * exception is the email templates, where an existing RebootScheduled template is deleted.
 * SeedSuperAdminAsync assigns the SuperAdmin role, so it relies on SeedRolesAsync having created
 * that role. SeedRegions works out the region from environment variables, then instance metadata,
 * then a fixed default.
 */
using Models.Context;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Models;

namespace WSM.Data
{
    public static class ContextSeed
    {
        /// <summary>
        /// Creates the SuperAdmin role only when no role of that name exists, so repeated startups
        /// do not add duplicates.
        /// </summary>
        public static async Task SeedRolesAsync(
                     UserManager<WsmUser> userManager,
                     RoleManager<WsmRole> roleManager)
        {
            bool roleIsExists = await roleManager.RoleExistsAsync("SuperAdmin");
            if (!roleIsExists)
                await roleManager.CreateAsync(new WsmRole("SuperAdmin"));
        }

        /// <summary>
        /// Creates the built-in administrator account, marked as email and phone confirmed, and
        /// puts it in the SuperAdmin role.
        /// </summary>
        public static async Task SeedSuperAdminAsync(
            UserManager<WsmUser> userManager,
            RoleManager<WsmRole> roleManager)
        {
            var defaultUser = new WsmUser
            {
                UserName = "superadmin@portal.example",
                Email = "superadmin@portal.example",
                FirstName = "Super",
                LastName = "Admin",
                EmailConfirmed = true,
                PhoneNumberConfirmed = true
            };
            // The Id compared here is the one on the newly built object, not one read from the
            // store.
            if (userManager.Users.All(u => u.Id != defaultUser.Id))
            {
                // The account is created only when no user has this email, so an existing
                // SuperAdmin keeps its current password and roles.
                var user = await userManager.FindByEmailAsync(defaultUser.Email);
                if (user == null)
                {
                    // The initial password comes from the environment, else it is the built-in one.
                    var password = Environment.GetEnvironmentVariable("WSMCORE_SUPERADMIN_PASSWORD");
                    // A variable that is unset, empty or only whitespace all lead to the fallback
                    // password.
                    if (string.IsNullOrWhiteSpace(password))
                    {
                        password = "ChangeMe-Placeholder1!";
                    }
                    var identityResult = await userManager.CreateAsync(defaultUser, password);
                    // Role assignment needs the SuperAdmin role from SeedRolesAsync to exist
                    // already.
                    await userManager.AddToRoleAsync(defaultUser, "SuperAdmin");
                }
            }
        }

        /// <summary>
        /// Adds a tenant named DefaultTenant only when the Tenants table is empty; any existing
        /// tenant, whatever its name, skips the seed.
        /// </summary>
        public static async Task SeedTenant(IDbContextFactory<WsmContext> contextFactory)
        {
            await using WsmContext db = contextFactory.CreateDbContext();

            if (!db.Tenants.Any())
            {
                var defaultTenant = new Tenant
                {
                    Name = "DefaultTenant"
                };

                db.Tenants.Add(defaultTenant);
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Makes sure at least one BundleFilter row exists, inserting one with default property
        /// values when the table is empty.
        /// </summary>
        public static async Task SeedBundleFilters(IDbContextFactory<WsmContext> contextFactory)
        {
            await using WsmContext db = contextFactory.CreateDbContext();

            var bundles = await db.BundleFilters.FirstOrDefaultAsync();

            if (bundles == null)
            {
                bundles = new BundleFilter();
                db.BundleFilters.Add(bundles);
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Looks up each known template by TemplateName and adds only those that are missing, so
        /// templates that already exist keep their edited subject and body. All additions and the
        /// removal are saved together by one SaveChangesAsync at the end.
        /// </summary>
        public static async Task SeedEmailTemplates(IDbContextFactory<WsmContext> contextFactory)
        {
            await using WsmContext db = contextFactory.CreateDbContext();

            // The five lookups run before any change; RebuildScheduled is looked up later on its
            // own.
            var Created = await db.EmailTemplates.FirstOrDefaultAsync(x => x.TemplateName == "WorkSpaceCreated");
            var DeleteScheduled = await db.EmailTemplates.FirstOrDefaultAsync(x => x.TemplateName == "DeleteScheduled");
            var DeleteScheduledTemp = await db.EmailTemplates.FirstOrDefaultAsync(x => x.TemplateName == "DeleteTempScheduled");
            var PasswordExpiry = await db.EmailTemplates.FirstOrDefaultAsync(x => x.TemplateName == "PasswordExpiry");
            var RebootScheduled = await db.EmailTemplates.FirstOrDefaultAsync(x => x.TemplateName == "RebootScheduled");

            if (Created == null)
            {
                // The double-brace tokens such as {{username}} and {{registrationCode}} are left
                // in the stored HTML to be filled in when an email is sent.
                Created = new EmailTemplate
                {
                    TemplateName = "WorkSpaceCreated",
                    Subject = "Amazon WorkSpace - New WorkSpace Created",
                    Email = @"
					        <h2>A WorkSpace has been created for {{username}}</h2>
                            <p>This is an automated message sent from the WorkSpace Management Portal</p>
                            <p>If are using a device that does not have the WorkSpaces client already installed, it can be download from <a href=""https://clients.amazonworkspaces.com/"" target=""_blank"">https://clients.amazonworkspaces.com/</a></p>
                            The registration code for this directory is {{registrationCode}}</p>"
                };
                db.EmailTemplates.Add(Created);
            }

            if (DeleteScheduled == null)
            {
                DeleteScheduled = new EmailTemplate
                {
                    TemplateName = "DeleteScheduled",
                    Subject = "Amazon WorkSpace - Termination Scheduled",
                    Email = @"
					        <h2>Your WorkSpace is scheduled for termination</h2>
					        <p>Hello, this is an automated message sent from the WorkSpace Management Portal</p>
					        <p>The WorkSpace ({{workspaceId}}) assigned to your account has been scheduled for termination.</p>
					        <p>If you still require access to the WorkSpace please logon to your WorkSpace before {{terminationDate}} or contact the IT department</p>
					        <p>If you take no action the WorkSpace will be terminated on {{terminationDate}}</p>"
                };
                db.EmailTemplates.Add(DeleteScheduled);
            }

            if (PasswordExpiry == null)
            {
                PasswordExpiry = new EmailTemplate
                {
                    TemplateName = "PasswordExpiry",
                    Subject = "Amazon WorkSpace - Password Expires Soon",
                    Email = @"
					        <h2>Your AWS WorkSpace password will expire soon</h2>
                            <p>This is an important automated message regarding your Amazon WorkSpace, <strong>please do not ignore</strong>.</p>
                            <p>Your password used to login to your AWS WorkSpace and the associated Windows Domain is due to expire on {{passwordExpiryDate}}</p>
                            <p>You can reset your password by pressing the Ctrl + Alt + Delete Keys all at the same time then selecting Change Password</p>
                            <p>If you are on your WorkSpace from a Windows Computer press Ctrl + Alt + Insert instead</p>
                            <p>If you do not change your Amazon WorkSpaces password before it expires on {{passwordExpiryDate}} you will need to contact support to have your WorkSpace unlocked.</p>"
                };
                db.EmailTemplates.Add(PasswordExpiry);
            }

            // RebootScheduled is the one template removed rather than added; when it is absent
            // nothing happens.
            if (RebootScheduled != null)
            {
                db.EmailTemplates.Remove(RebootScheduled);
            }

            var RebuildScheduled = await db.EmailTemplates.FirstOrDefaultAsync(x => x.TemplateName == "RebuildScheduled");
            if (RebuildScheduled == null)
            {
                RebuildScheduled = new EmailTemplate
                {
                    TemplateName = "RebuildScheduled",
                    Subject = "Amazon WorkSpace - Rebuild Scheduled",
                    Email = @"
					        <h2>Your WorkSpace is scheduled for rebuild</h2>
                            <p>This is an automated message sent from the WorkSpace Management Portal</p>
                            <p>The WorkSpace {{workspaceId}} assigned to your account has been scheduled for rebuild at {{rebuildTime}}</p>
                            <p>Before your WorkSpace is rebuilt, please ensure all work is saved, as any unsaved changes may be lost.</p>
                            <p>If you require access to the WorkSpace at this time please contact the IT department</p>"
                };
                db.EmailTemplates.Add(RebuildScheduled);
            }

            // This template adds an {{extensionLink}} token that the permanent DeleteScheduled
            // template does not have.
            if (DeleteScheduledTemp == null)
            {
                DeleteScheduledTemp = new EmailTemplate
                {
                    TemplateName = "DeleteTempScheduled",
                    Subject = "Amazon Temporary WorkSpace - Termination Scheduled",
                    Email = @"
					        <h2>Your temporary WorkSpace is scheduled for termination</h2>
					        <p>Hello, this is an automated message sent from the WorkSpace Management Portal</p>
					        <p>The temporary WorkSpace ({{workspaceId}}) assigned to your account has been scheduled for termination.</p>
					        <p>If you still require access to the WorkSpace please contact the IT department and ask for an extension.</p>
					        {{extensionLink}}
					        <p>If you take no action the WorkSpace will be terminated on {{terminationDate}}</p>"
                };
                db.EmailTemplates.Add(DeleteScheduledTemp);
            }

            // A single save commits every add and the removal, so nothing is written if the
            // lookups found everything present and no RebootScheduled row.
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Seeds one region row only when the Regions table is empty. Sources are tried in order:
        /// WSMCORE_REGION, AWS_REGION, AWS_DEFAULT_REGION, the instance metadata service, then
        /// us-east-1.
        /// </summary>
        public static async Task SeedRegions(IDbContextFactory<WsmContext> contextFactory)
        {
            await using WsmContext db = contextFactory.CreateDbContext();

            if (db.Regions.Any())
                return;

            // The ?? chain only skips unset variables; a variable that is set but blank stops the
            // chain, and the later variables are not read. The whitespace check below then falls
            // through to the metadata lookup.
            string systemName =
                Environment.GetEnvironmentVariable("WSMCORE_REGION")
                ?? Environment.GetEnvironmentVariable("AWS_REGION")
                ?? Environment.GetEnvironmentVariable("AWS_DEFAULT_REGION");

            if (string.IsNullOrWhiteSpace(systemName))
                systemName = await GetRegionFromImdsAsync();

            if (string.IsNullOrWhiteSpace(systemName))
                systemName = "us-east-1";

            // Trimming happens before the name and AppStream lookups, so " eu-west-2 " still maps
            // to London.
            systemName = systemName.Trim();

            db.Regions.Add(new Models.Region
            {
                SystemName        = systemName,
                RegionName        = FriendlyRegionName(systemName),
                AppStreamAvailable = IsAppStreamAvailable(systemName)
            });

            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Maps a region code to a display name by exact, case-sensitive match; an unknown code
        /// such as "EU-WEST-2" or a new region is returned unchanged as its own display name.
        /// </summary>
        private static string FriendlyRegionName(string systemName) => systemName switch
        {
            "us-east-1"      => "North Virginia",
            "us-east-2"      => "Ohio",
            "us-west-1"      => "Northern California",
            "us-west-2"      => "Oregon",
            "ca-central-1"   => "Montreal",
            "ca-west-1"      => "Calgary",
            "sa-east-1"      => "São Paulo",
            "eu-west-1"      => "Ireland",
            "eu-west-2"      => "London",
            "eu-west-3"      => "Paris",
            "eu-central-1"   => "Frankfurt",
            "eu-central-2"   => "Zurich",
            "eu-north-1"     => "Stockholm",
            "eu-south-1"     => "Milan",
            "eu-south-2"     => "Spain",
            "me-south-1"     => "Bahrain",
            "me-central-1"   => "UAE",
            "af-south-1"     => "Cape Town",
            "ap-northeast-1" => "Tokyo",
            "ap-northeast-2" => "Seoul",
            "ap-northeast-3" => "Osaka",
            "ap-southeast-1" => "Singapore",
            "ap-southeast-2" => "Sydney",
            "ap-southeast-3" => "Jakarta",
            "ap-southeast-4" => "Melbourne",
            "ap-south-1"     => "Mumbai",
            "ap-south-2"     => "Hyderabad",
            "ap-east-1"      => "Hong Kong",
            _                => systemName
        };

        /// <summary>
        /// Exact-match list of region codes flagged as offering AppStream; any code not listed,
        /// including differently cased ones, gives false.
        /// </summary>
        private static bool IsAppStreamAvailable(string systemName) => systemName switch
        {
            "us-east-1"      => true,
            "us-east-2"      => true,
            "us-west-2"      => true,
            "eu-west-2"      => true,
            "eu-west-1"      => true,
            "eu-central-1"   => true,
            "eu-west-3"      => true,
            "ap-northeast-1" => true,
            "ap-southeast-1" => true,
            "ap-southeast-2" => true,
            "ap-northeast-2" => true,
            "ap-south-1"     => true,
            _                => false
        };

        /// <summary>
        /// Reads the instance's availability zone from the metadata service using the two-step
        /// token flow and turns it into a region code. Returns null when not running where the
        /// service answers: a non-success status, the 2-second timeout or any other exception all
        /// end in null, which sends SeedRegions on to its default.
        /// </summary>
        private static async Task<string?> GetRegionFromImdsAsync()
        {
            try
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(2) };
                // The address is the SDK's own instance metadata setting when given, else the
                // link-local address.
                var imds = (Environment.GetEnvironmentVariable("AWS_EC2_METADATA_SERVICE_ENDPOINT") ?? "http://169.254.169.254").TrimEnd('/');

                // IMDSv2: obtain a session token first
                var tokenReq = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Put,
                    imds + "/latest/api/token");
                // The header asks for a token lifetime of 21600 seconds, which is six hours, far
                // longer than the single request that follows.
                tokenReq.Headers.Add("X-aws-ec2-metadata-token-ttl-seconds", "21600");
                var tokenResp = await http.SendAsync(tokenReq);
                if (!tokenResp.IsSuccessStatusCode) return null;
                var token = await tokenResp.Content.ReadAsStringAsync();

                // Fetch availability zone, e.g. "eu-west-2a" – strip the AZ suffix
                var azReq = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Get,
                    imds + "/latest/meta-data/placement/availability-zone");
                // The token from the PUT call must accompany the metadata GET, otherwise the
                // service rejects it under the token flow.
                azReq.Headers.Add("X-aws-ec2-metadata-token", token);
                var azResp = await http.SendAsync(azReq);
                if (!azResp.IsSuccessStatusCode) return null;
                var az = (await azResp.Content.ReadAsStringAsync()).Trim();

                // Drops the final character of the zone, e.g. "eu-west-2a" becomes "eu-west-2"; a
                // reply shorter than two characters gives null.
                return az.Length >= 2 ? az[..^1] : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
