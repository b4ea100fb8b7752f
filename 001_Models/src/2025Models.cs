/*
 * Declares the Entity Framework Core entities, DTOs and helpers for a multi-tenant portal: tags,
 * user tasks and roles, post-provisioning package runs, logs, schedules, regions, quotas, session
 * records and machine stats. Most classes are plain property bags. Their data-annotation
 * attributes set keys, foreign keys, column lengths, display labels and one index, and EF Core and
 * validation read the model from them. Only three members hold logic: ScheduleRule.Validate,
 * AwsRegionTimeZones.GetIanaTz and ServiceQuotaMetric.PercentageFree. PortalTag, PortalTask,
 * PortalUserRole and Stat implement IMustHaveTenant and carry a TenantId string. DirectorySchedule
 * and WorkspaceSchedule each point to a ScheduleRule, whose Validate nothing here calls, so
 * callers must invoke it themselves.
 */
using Microsoft.EntityFrameworkCore;
using Models.Tenancy;
using NetTopologySuite.Geometries;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models
{
    /// <summary>
    /// A tag row scoped to a tenant through TenantId and to one directory workspace through
    /// DirectoryWorkspaceId. TagName is capped at 50 characters and TagValue at 150. Under EF Core
    /// these StringLength limits drive model validation and also size the database columns.
    /// </summary>
    public class PortalTag : IMustHaveTenant
    {
        [Key] public int Id { get; set; }
        // ====== PER-TENANT KEY ======
        public string TenantId { get; set; } = default!;
        /// <summary>
        /// A plain int key value. The ForeignKey attribute on WorkSpace names this property, so EF
        /// Core uses it as the foreign key column for that navigation instead of adding a shadow
        /// property.
        /// </summary>
        public int DirectoryWorkspaceId { get; set; }
        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string? TagName { get; set; }
        [StringLength(150, ErrorMessage = "Description Max Length is 150")]
        public string? TagValue { get; set; }
        /// <summary>
        /// The default! initializer is null at runtime. The navigation stays null until EF Core
        /// loads it, through Include or, since it is virtual, lazy-loading proxies if those are
        /// enabled. Code reading WorkSpace must not assume it is populated.
        /// </summary>
        [ForeignKey("DirectoryWorkspaceId")] public virtual DirectoryWorkspace WorkSpace { get; set; } = default!;
    }

    /// <summary>
    /// Carries only a tag's name and value, with no key, tenant or workspace fields and no length
    /// attributes. Lengths are therefore enforced only once the values reach a PortalTag.
    /// </summary>
    public class PortalTagDto
    {
        public string? TagName { get; set; }
        public string? TagValue { get; set; }
    }

    /// <summary>
    /// One record per portal request about a user and a workspace. It holds the request inputs
    /// (user names, copy source, OU, directory, bundle, running mode), progress flags that all
    /// start false, and outcome fields such as CompletedDateTime, message and Password. Every
    /// string with a StringLength attribute also gets that column size from EF Core.
    /// </summary>
    public class PortalTask : IMustHaveTenant
    {
        [Key] public int Id { get; set; }
        [StringLength(250, ErrorMessage = "Description Max Length is 25")]
        public string? UserName { get; set; }
        /// <summary>
        /// Paired with UserToCopy. The model does not require UserToCopy when CopyUser is true, so
        /// any such rule must be applied by the code that builds the task.
        /// </summary>
        public bool CopyUser { get; set; }
        [StringLength(250, ErrorMessage = "Description Max Length is 25")]
        public string? UserToCopy { get; set; }
        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? FirstName { get; set; }
        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? Surname { get; set; }
        [StringLength(150, ErrorMessage = "Description Max Length is 25")]
        public string? Email { get; set; }
        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? JobTitle { get; set; }
        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? Department { get; set; }
        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? Company { get; set; }
        [StringLength(250, ErrorMessage = "Description Max Length is 25")]
        public string? CreateOU { get; set; }
        [StringLength(20, ErrorMessage = "Description Max Length is 20")]
        public string? Account { get; set; }

        /// <summary>
        /// CreateUser and CreateWorkpace both default to false, so a new task requests neither
        /// until a caller sets them.
        /// </summary>
        public bool CreateUser { get; set; } = false;
        public bool CreateWorkpace { get; set; } = false;

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? DirectoryId { get; set; }
        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? BundleId { get; set; }
        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? RunningMode { get; set; }

        /// <summary>
        /// A bare int that starts at 0 and has no range attribute. Its meaning comes entirely from
        /// the code that reads and advances it.
        /// </summary>
        public int Step { get; set; }
        public bool DeleteComputerObject { get; set; } = false;

        /// <summary>
        /// UserCreated, WorkSpaceCreated, EmailSent and Completed all start false.
        /// CompletedDateTime is nullable, and the class does not link it to Completed, so updating
        /// code must set the two together.
        /// </summary>
        public bool UserCreated { get; set; } = false;
        public bool WorkSpaceCreated { get; set; } = false;
        public bool EmailSent { get; set; } = false;
        public bool Completed { get; set; } = false;
        public DateTime? CompletedDateTime { get; set; }
        public bool Reboot { get; set; } = false;
        public string? Initiator { get; set; }
        public string? InitiatorEmail { get; set; }
        public string? Password { get; set; }
        /// <summary>
        /// Non-nullable, so a task that never has this assigned holds DateTime.MinValue rather than
        /// null.
        /// </summary>
        public DateTime UpdateTime { get; set; }
        public string? message { get; set; }
        public string? workspaceid { get; set; }  //used for reset actions
        public string? originalcomputername { get; set; }
        /// <summary>
        /// A nullable int with no ForeignKey attribute or navigation in this class. RebootLog has a
        /// non-nullable int with the same name.
        /// </summary>
        public int? WorkSpaceDirectoryId { get; set; }

        // Used for actioning (shutdown, reboot)
        public TimeSpan? ActionTime { get; set; }
        /// <summary>
        /// ActionTime and ActionDateTime are both nullable and independent. A task can hold a time
        /// of day, a full date and time, both, or neither.
        /// </summary>
        public DateTime? ActionDateTime { get; set; }

        // === POC Tag fields (persisted) ===
        public string? T1N { get; set; }
        public string? T1V { get; set; }
        public string? T2N { get; set; }
        public string? T2V { get; set; }
        public string? T3N { get; set; }
        public string? T3V { get; set; }

        // === Storage preferences ===

        [Display(Name = "Encrypt Root Volume")]
        public bool EncryptRoot { get; set; } = false;

        /// <summary>
        /// The Display names are the labels that label helpers and scaffolded views show for
        /// EncryptRoot and EncryptUser. Both flags default to false.
        /// </summary>
        [Display(Name = "Encrypt User Volume")]
        public bool EncryptUser { get; set; } = false;

        // === Tenant ===
        public string TenantId { get; set; } = default!;

        /// <summary>
        /// NotMapped keeps LitigationHoldStatus out of the table. The value lives only on the
        /// in-memory object and is false on every entity loaded from the database until code sets
        /// it.
        /// </summary>
        [NotMapped]
        public bool LitigationHoldStatus { get; set; }
    }

    /// <summary>
    /// A join row giving one WsmUser one PortalRole within a tenant. Its primary key is the
    /// surrogate Id, so the model itself does not stop the same user, role and tenant combination
    /// from appearing more than once.
    /// </summary>
    public class PortalUserRole : IMustHaveTenant
    {
        [Key] public int Id { get; set; }
        public int RoleId { get; set; }
        /// <summary>
        /// A string key, unlike the int RoleId. Its type has to match the key type of WsmUser for
        /// the ForeignKey on User to bind.
        /// </summary>
        public string UserId { get; set; } = null!;
        public string TenantId { get; set; } = default!;
        /// <summary>
        /// Both navigations use null! to silence nullable warnings, but they are null until EF Core
        /// loads them. Read them only after an Include or with lazy loading enabled.
        /// </summary>
        [ForeignKey("UserId")] public virtual WsmUser User { get; set; } = null!;
        [ForeignKey("RoleId")] public virtual PortalRole Role { get; set; } = null!;
    }

    // Post-provisioning packages
    public class PostProvisioningDeploymentRun
    {
        /// <summary>
        /// With no Key attribute, EF Core picks Id as the key by convention. Status starts as
        /// Pending on every new run. CreatedUtc and UpdatedUtc have no initializers, so they stay
        /// DateTime.MinValue unless set.
        /// </summary>
        public Guid Id { get; set; }
        public string AccountId { get; set; } = null!;
        public Guid ProfileId { get; set; }
        public string TargetManagedInstanceId { get; set; } = null!;
        public DeploymentRunStatus Status { get; set; } = DeploymentRunStatus.Pending;
        public DateTime CreatedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
        /// <summary>
        /// Initialized to an empty list so commands can be appended to a new run without a null
        /// check. A run loaded from the database fills this list only when the related commands are
        /// included.
        /// </summary>
        public List<PostProvisioningDeploymentCommand> Commands { get; set; } = new();
    }

    /// <summary>
    /// Ties an SsmCommandId and DocumentName to a run and a package through the RunId and PackageId
    /// Guid values. It has no navigation properties, so reaching the run or package means querying
    /// by those values.
    /// </summary>
    public class PostProvisioningDeploymentCommand
    {
        public Guid Id { get; set; }
        public Guid RunId { get; set; }
        public Guid PackageId { get; set; }
        public string SsmCommandId { get; set; } = null!;
        public string DocumentName { get; set; } = null!;
        public DateTime CreatedUtc { get; set; }
    }

    /// <summary>
    /// Describes an installer held under BucketName and ObjectKey, with optional arguments,
    /// detection settings and ExpectedSha256. Every string carries a StringLength limit that also
    /// sizes its column. IsEnabled defaults to true, so new packages start enabled.
    /// </summary>
    public class PostProvisioningPackage
    {
        [Key] public Guid Id { get; set; }
        [StringLength(100)] public string AccountId { get; set; } = null!;
        [StringLength(100)] public string Region { get; set; } = null!;
        [StringLength(200)] public string Name { get; set; } = null!;
        [StringLength(100)] public string Version { get; set; } = null!;
        public InstallerType InstallerType { get; set; }
        [StringLength(250)] public string BucketName { get; set; } = null!;
        [StringLength(128)] public string ObjectKey { get; set; } = null!;
        [StringLength(100)] public string? SilentArgs { get; set; }
        [StringLength(100)] public string? MsiArgs { get; set; }
        /// <summary>
        /// All the Detect strings are optional. The class does not tie which of them must be filled
        /// to the DetectMode value; that pairing is up to the code that reads them.
        /// </summary>
        public DetectMode DetectMode { get; set; }
        [StringLength(250)] public string? DetectFilePath { get; set; }
        [StringLength(100)] public string? DetectMsiProductCode { get; set; }
        [StringLength(250)] public string? DetectRegPath { get; set; }
        [StringLength(100)] public string? DetectRegName { get; set; }
        [StringLength(100)] public string? DetectRegExpected { get; set; }
        [StringLength(250)] public string? ExpectedSha256 { get; set; }
        public bool IsEnabled { get; set; } = true;
        public DateTime CreatedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }

    /// <summary>
    /// A named, per-account collection of packages reached through ProfilePackages. IsEnabled
    /// starts true, and Description is the only optional text.
    /// </summary>
    public class PostProvisioningProfile
    {
        public Guid Id { get; set; }
        public string AccountId { get; set; } = null!;
        public string Name { get; set; } = null!;
        public string? Description { get; set; }
        public bool IsEnabled { get; set; } = true;
        public DateTime CreatedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
        /// <summary>
        /// An empty list by default, so a new profile can take package links before it is saved.
        /// When links are loaded back from the database, their order comes from each link's
        /// SortOrder rather than from list position.
        /// </summary>
        public List<PostProvisioningProfilePackage> ProfilePackages { get; set; } = new List<PostProvisioningProfilePackage>();
    }

    /// <summary>
    /// Link entity between a profile and a package. EF Core pairs ProfileId with Profile and
    /// PackageId with Package by its naming convention (navigation name plus the principal key name
    /// Id), so no ForeignKey attributes are needed.
    /// </summary>
    public class PostProvisioningProfilePackage
    {
        public Guid Id { get; set; }
        public Guid ProfileId { get; set; }
        public PostProvisioningProfile Profile { get; set; } = null!;
        public Guid PackageId { get; set; }
        public PostProvisioningPackage Package { get; set; } = null!;
        /// <summary>
        /// SortOrder has no uniqueness or range rule here. Two links in one profile can share a
        /// value, so callers that order by it need a tie-breaker.
        /// </summary>
        public int SortOrder { get; set; }
        public DateTime CreatedUtc { get; set; }
    }

    // ===== Governance / Logging =====
    public class RateExceededLog
    {
        /// <summary>
        /// Each row records one account and region at a TimeStamp. Exceeded defaults to false, and
        /// ServiceName and MethodName are optional.
        /// </summary>
        [Key] public int Id { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Account { get; set; } = default!;
        public string Region { get; set; } = default!;
        public bool Exceeded { get; set; } = false;
        public string? ServiceName { get; set; }
        public string? MethodName { get; set; }
    }

    /// <summary>
    /// Tracks reboot state for a WorkSpaceDirectoryId. Its three flags start false and CurrentState
    /// starts null. Created and Updated have no initializers, so they must be set explicitly or
    /// they remain DateTime.MinValue.
    /// </summary>
    public class RebootLog
    {
        [Key] public int Id { get; set; }
        public int WorkSpaceDirectoryId { get; set; }
        public DateTime Created { get; set; }
        public DateTime Updated { get; set; }
        public bool Rebooted { get; set; } = false;
        public bool RecoveryReboot { get; set; } = false;
        public bool AlertLogged { get; set; } = false;
        public string? CurrentState { get; set; } = null;
    }

    /// <summary>
    /// An audit row keyed by Username, Domain and RegistrationCode, with a Code of at most 6
    /// characters. Completed and Expired are separate flags that both start false, so the model
    /// allows a row to be both or neither.
    /// </summary>
    public class RebootRequestAudit
    {
        [Key] public int Id { get; set; }
        public DateTime EventTime { get; set; }

        [StringLength(100, ErrorMessage = "Description Max Length is 100")]
        public string? Username { get; set; }

        [StringLength(100, ErrorMessage = "Description Max Length is 100")]
        public string? Domain { get; set; }

        [StringLength(25, ErrorMessage = "Description Max Length is 25")]
        public string? RegistrationCode { get; set; }

        [StringLength(6, ErrorMessage = "Description Max Length is 6")]
        public string? Code { get; set; }

        public bool Completed { get; set; } = false;
        public bool Expired { get; set; } = false;
    }

    /// <summary>
    /// A static lookup from AWS region codes to IANA time zone identifiers, built once when the
    /// class is first used. Several regions share a zone; for example, us-east-1 and us-east-2 both
    /// yield America/New_York, and ap-northeast-1 and ap-northeast-3 both yield Asia/Tokyo.
    /// </summary>
    public static class AwsRegionTimeZones
    {
        /// <summary>
        /// OrdinalIgnoreCase makes lookups ignore letter case, so US-EAST-1 finds the same entry as
        /// us-east-1. Leading or trailing spaces are not trimmed, so a padded code misses and falls
        /// back.
        /// </summary>
        private static readonly Dictionary<string, string> Map = new(StringComparer.OrdinalIgnoreCase)
        {
            // US
            ["us-east-1"] = "America/New_York",     // N. Virginia
            ["us-gov-east-1"] = "America/New_York",     // GovCloud East (Virginia)
            ["us-east-2"] = "America/New_York",     // Ohio
            ["us-west-1"] = "America/Los_Angeles",  // N. California
            ["us-gov-west-1"] = "America/Los_Angeles",  // GovCloud West (Oregon)
            ["us-west-2"] = "America/Los_Angeles",  // Oregon

            // Europe
            ["eu-west-1"] = "Europe/Dublin",        // Ireland
            ["eu-west-2"] = "Europe/London",        // London
            ["eu-west-3"] = "Europe/Paris",         // Paris
            ["eu-central-1"] = "Europe/Berlin",         // Frankfurt
            ["eu-central-2"] = "Europe/Zurich",         // Zurich
            ["eu-north-1"] = "Europe/Stockholm",       // Stockholm
            ["eu-south-1"] = "Europe/Rome",            // Milan
            ["eu-south-2"] = "Europe/Madrid",         // Spain

            // Asia-Pacific
            ["ap-south-1"] = "Asia/Kolkata",         // Mumbai
            ["ap-south-2"] = "Asia/Kolkata",         // Hyderabad
            ["ap-northeast-1"] = "Asia/Tokyo",           // Tokyo
            ["ap-northeast-2"] = "Asia/Seoul",           // Seoul
            ["ap-northeast-3"] = "Asia/Tokyo",           // Osaka
            ["ap-southeast-1"] = "Asia/Singapore",       // Singapore
            ["ap-southeast-2"] = "Australia/Sydney",      // Sydney
            ["ap-southeast-3"] = "Asia/Jakarta",         // Jakarta
            ["ap-southeast-4"] = "Australia/Melbourne",   // Melbourne
            ["ap-east-1"] = "Asia/Hong_Kong",        // Hong Kong

            // Canada
            ["ca-central-1"] = "America/Toronto",       // Montreal
            ["ca-west-1"] = "America/Edmonton",       // Northern Alberta

            // South America
            ["sa-east-1"] = "America/Sao_Paulo",     // São Paulo

            // Middle East
            ["me-south-1"] = "Asia/Bahrain",         // Bahrain
            ["me-central-1"] = "Asia/Dubai",           // UAE

            // Africa
            ["af-south-1"] = "Africa/Johannesburg", // Cape Town

            // Israel
            ["il-central-1"] = "Asia/Jerusalem",       // Jerusalem
        };

        /// <summary>
        /// A region missing from the map returns the string UTC instead of throwing. For example, a
        /// code not listed above gives UTC, while eu-west-2 gives Europe/London. A null region
        /// makes Dictionary.TryGetValue throw ArgumentNullException.
        /// </summary>
        public static string GetIanaTz(string region) =>
            Map.TryGetValue(region, out var tz) ? tz : "UTC";
    }

    /// <summary>
    /// A per-directory schedule holding account, region, IANA time zone, a ScheduleRule and
    /// ForceIfConnected. IanaTimeZone is stored separately from Region, so the class does not keep
    /// the two in step; GetIanaTz is one way to fill it from the region.
    /// </summary>
    public class DirectorySchedule
    {
        [Key] public int Id { get; set; }

        [StringLength(20, ErrorMessage = "Description Max Length is 20")]
        [Display(Name = "Account")]
        public string AccountId { get; set; } = null!;

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string DirectoryId { get; set; } = null!;

        [StringLength(40, ErrorMessage = "Description Max Length is 40")]
        public string Region { get; set; } = null!;

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string IanaTimeZone { get; set; } = null!;

        public bool ForceIfConnected { get; set; } = false;

        public ScheduleRule Rule { get; set; } = null!;

        public DateTime? LastWorkspaceSyncUtc { get; set; }
        /// <summary>
        /// The initializer stamps the construction time only on new objects. When EF Core
        /// materializes a row, it overwrites the value with the stored one.
        /// </summary>
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Holds the timing of a schedule: a type, a local TimeOfDay and the type-specific day or cron
    /// fields. It is sealed and keyed by ScheduleRuleId, and both schedule classes refer to it
    /// through their Rule property.
    /// </summary>
    public sealed class ScheduleRule
    {
        [Key] public int ScheduleRuleId { get; set; }
        public ScheduleType Type { get; set; }

        // e.g., 21:30:00 local time interpreted in IanaTimeZone
        public TimeSpan TimeOfDay { get; set; }

        // For Weekly & Monthly
        public DayOfWeek? DayOfWeek { get; set; }   // null for Daily/Cron

        // 1..31; use 31 to mean "last day" in months with fewer days (optional UI choice)
        public int? DayOfMonth { get; set; }

        // For Cron only (evaluated by your scanner)
        public string? CronExpression { get; set; }  // required when Type == ScheduleType.Cron

        // Give the owning entity a way to validate invariants manually if you like
        public void Validate()
        {
            // Only Weekly and Monthly have cases. Any other Type value leaves the switch without a
            // check, and Validate never inspects CronExpression or TimeOfDay. Failures surface as
            // InvalidOperationException, which the caller must handle.
            switch (Type)
            {
                case ScheduleType.Weekly:
                    // Weekly only needs DayOfWeek to be present. Any DayOfWeek value, Sunday
                    // through Saturday, passes.
                    if (DayOfWeek is null) throw new InvalidOperationException("DayOfWeek is required for Weekly schedules.");
                    break;
                case ScheduleType.Monthly:
                    // The pattern rejects null and anything outside 1 to 31. DayOfMonth 0 or 32
                    // throws and 31 passes. Nothing here checks whether a given month has that
                    // many days.
                    if (DayOfMonth is null or < 1 or > 31) throw new InvalidOperationException("DayOfMonth must be 1..31 for Monthly schedules (31 can mean 'last day').");
                    break;
            }
        }
    }

    /// <summary>
    /// One row per execution against a workspace, with a long key and a WindowStartUtc supplied by
    /// the caller. CreatedUtc defaults to the construction time and is replaced by the stored value
    /// when EF Core loads the row.
    /// </summary>
    public class WorkspaceExecutionLog
    {
        [Key]
        public long Id { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string WorkspaceId { get; set; } = null!;   // aws:directoryWorkspaceID

        // Start of the window we ran in during this execution
        public DateTime WindowStartUtc { get; set; }

        [StringLength(40, ErrorMessage = "Description Max Length is 40")]
        public string Region { get; set; } = null!;        // redundant but handy for queries/caching

        [StringLength(20, ErrorMessage = "Description Max Length is 20")]
        [Display(Name = "Account")]
        public string AccountId { get; set; } = null!;

        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// A per-workspace schedule with its own optional time zone override, a ScheduleRule, behaviour
    /// flags and cached run times. NextRunUtc is non-nullable, so before it is first computed it
    /// holds DateTime.MinValue, which sorts before any real time. LastRunUtc stays null until set.
    /// </summary>
    public class WorkspaceSchedule
    {
        [Key] public int Id { get; set; }

        [StringLength(20, ErrorMessage = "Description Max Length is 20")]
        [Display(Name = "Account")]
        public string AccountId { get; set; } = null!;                 // 12-digit

        [StringLength(40, ErrorMessage = "Description Max Length is 40")]
        public string Region { get; set; } = null!;

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string DirectoryId { get; set; } = null!;

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string WorkspaceId { get; set; } = null!;                 // workspace_id from WS

        [StringLength(150, ErrorMessage = "Description Max Length is 150")]
        public string Username { get; set; } = null!;                 // directory_name\user or UPN

        // — Timezone choice for this resource —
        public bool OverrideEnabled { get; set; } = false;   // false = inherit directory TZ
        /// <summary>
        /// Non-nullable even when OverrideEnabled is false, so a value must still be stored here
        /// while the schedule inherits the directory zone.
        /// </summary>
        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string IanaTimeZone { get; set; } = null!;   // e.g. "Europe/London"

        // — Schedule —
        public ScheduleRule Rule { get; set; } = null!;

        // — Behavior flags —
        public bool ForceIfConnected { get; set; } = false;
        /// <summary>
        /// Nullable, so null can mean no advance notice. The class sets no range on the number of
        /// minutes.
        /// </summary>
        public int? PreNotifyMinutes { get; set; }     // optional “heads-up” window

        // — Computed / cached for fast wake-ups —
        public DateTime NextRunUtc { get; set; }
        public DateTime? LastRunUtc { get; set; }

        // — Admin / UI audit —
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// A lookup row naming a region by display and system names, with an optional standby region
    /// name, a flag for application availability and optional coordinates.
    /// </summary>
    public class Region
    {
        [Key] public int Id { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string? RegionName { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string? SystemName { get; set; }

        [Display(Name = "WorkSpace Applications Available")]
        public bool AppStreamAvailable { get; set; } = false;

        [Display(Name = "Standby Region")]
        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string? DrRegionName { get; set; }

        public double? Latitude { get; set; }

        public double? Longitude { get; set; }

        /// <summary>
        /// A NetTopologySuite Point with a private setter. Code outside the class cannot assign it,
        /// but EF Core can still set it when loading a row.
        /// </summary>
        public Point? GeoPoint { get; private set; }

    }

    /// <summary>
    /// A per-account and per-region snapshot of eight int counts for workspace kinds, four of them
    /// Free counts, plus an optional Error string. None of the counts has a range check.
    /// </summary>
    public class ServiceQuota
    {
        [Key] public int Id { get; set; }

        [StringLength(25, ErrorMessage = "Description Max Length is 25")]
        public string? Account { get; set; }

        [StringLength(25, ErrorMessage = "Description Max Length is 25")]
        public string? Region { get; set; }

        public int StandardWs { get; set; }
        public int StandbyWs { get; set; }
        public int GraphicsWs { get; set; }
        public int GraphicsProWs { get; set; }
        public int StandardWsFree { get; set; }
        public int GraphicsWsFree { get; set; }
        public int GraphicsWsProFree { get; set; }
        public int StandbyWsFree { get; set; }

        public string? Error { get; set; }
    }

    public class ServiceQuotaMetric
    {
        [Key] public int Id { get; set; }

        [StringLength(25, ErrorMessage = "Description Max Length is 25")]
        public string? Account { get; set; }

        [StringLength(25, ErrorMessage = "Description Max Length is 25")]
        public string? Region { get; set; }

        [StringLength(25, ErrorMessage = "Description Max Length is 25")]
        public string? ComputeType { get; set; }

        public int QuotaLimit { get; set; }
        public int QuotaFree { get; set; }

        /// <summary>
        /// NotMapped keeps PercentageFree out of the table. It is recalculated on every read from
        /// the two stored ints.
        /// </summary>
        [NotMapped]
        public double PercentageFree
        {
            // Returns QuotaFree as a percentage of QuotaLimit, rounded to two places. For example,
            // 37 free of 120 gives 30.8333, then 30.83. A zero limit returns 0 instead of dividing
            // by zero. The double cast stops the division from truncating to an integer, and the
            // result is not clamped, so free above the limit gives more than 100.
            get
            {
                // Calculate the percentage of free value to the limit
                return (QuotaLimit != 0) ? Math.Round(((double)QuotaFree / QuotaLimit) * 100, 2) : 0;
            }
        }
    }

    /// <summary>
    /// Three counts with no logic. The class does not define which percentages fall into each band.
    /// </summary>
    public class ServiceQuotaSummaryDto
    {
        public int Healthy { get; set; }
        public int Warning { get; set; }
        public int Danger { get; set; }
    }

    /// <summary>
    /// A flat record whose snake_case property names become column names under EF Core's default
    /// naming. DateReceived, session_start_time and session_end_time are non-nullable.
    /// session_duration_in_seconds is stored as given; nothing here derives it from the start and
    /// end times.
    /// </summary>
    public class Session
    {
        [Key] public int Id { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? user_session_id { get; set; }

        public DateTime DateReceived { get; set; }

        public string? aws_account_id { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? Region { get; set; }

        public DateTime session_start_time { get; set; }

        public DateTime session_end_time { get; set; }

        public int session_duration_in_seconds { get; set; }

        public string? user_id { get; set; }

        [StringLength(150, ErrorMessage = "Description Max Length is 150")]
        public string? user_arn { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string? authentication_type { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string? authentication_type_user_id { get; set; }

        [StringLength(255, ErrorMessage = "Description Max Length is 255")]
        public string? fleet_name { get; set; }

        [StringLength(255, ErrorMessage = "Description Max Length is 255")]
        public string? stack_name { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? instance_type { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? eni_private_ip_address { get; set; }

        public bool connected_at_least_once { get; set; }

        [StringLength(255, ErrorMessage = "Description Max Length is 255")]
        public string? client_ip_addresses { get; set; }

        public bool google_drive_enabled { get; set; }

        public bool one_drive_enabled { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? home_folders_storage_location { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? user_settings_clipboard_copy_from_local_device { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? user_settings_clipboard_copy_to_local_device { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? user_settings_file_upload { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? user_settings_file_download { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? user_settings_printing_to_local_device { get; set; }

        public bool application_settings_enabled { get; set; }

        public bool domain_joined { get; set; }

        public int? max_session_duration { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? session_type { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? stream_view { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? Application { get; set; }
    }

    /// <summary>
    /// Pairs a user_session_id string with an application_name. No navigation or ForeignKey
    /// attribute links it to Session, so the two are matched on the string values.
    /// </summary>
    public class AppStreamApp
    {
        [Key] public int id { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? user_session_id { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? application_name { get; set; }


    }
    /// <summary>
    /// A start schedule for one directory in an account and region. It stores frequency as text,
    /// day of week and day of month as ints, and StartTime as text, rather than using ScheduleRule.
    /// Only the length limits are enforced, so the values listed in the summaries are not checked.
    /// The 0 to 6 numbering matches System.DayOfWeek, so a cast converts it directly.
    /// </summary>
    public class WorkSpacesStartSchedule
    {
        [Key]
        public int Id { get; set; }

        [StringLength(20)]
        public string AccountId { get; set; } = null!;

        [StringLength(40)]
        public string Region { get; set; } = null!;

        [StringLength(50)]
        public string DirectoryId { get; set; } = null!;

        /// <summary>
        /// Master switch: true = scheduler active, false = no automatic starts.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// One of: "HOURLY", "DAILY", "WEEKLY", "MONTHLY"
        /// </summary>
        [StringLength(20)]
        public string FrequencyType { get; set; } = null!;

        /// <summary>
        /// 0–6 (Sunday–Saturday). Used only for WEEKLY.
        /// </summary>
        public int? DayOfWeek { get; set; }

        /// <summary>
        /// 1–31. Used only for MONTHLY.
        /// </summary>
        public int? DayOfMonth { get; set; }

        /// <summary>
        /// HH:mm in 24-hour local time for the office_timezone.
        /// </summary>
        [StringLength(10)]
        public string StartTime { get; set; } = null!;

        /// <summary>
        /// Hours after successful reboot before AutoStopTimeout.
        /// </summary>
        public int AutoStopTimeoutHours { get; set; }

        /// <summary>
        /// Nullable, so a schedule can exist with no trigger recorded yet.
        /// </summary>
        public DateTime? LastTriggeredUtc { get; set; }

        /// <summary>
        /// Has no initializer, so it is DateTime.MinValue unless assigned. CreatedBy is a
        /// non-nullable string, which EF Core maps as a required column, while UpdatedDate and
        /// UpdatedBy may stay null.
        /// </summary>
        public DateTime CreatedDate { get; set; }

        [StringLength(150)]
        public string CreatedBy { get; set; } = null!;

        public DateTime? UpdatedDate { get; set; }

        [StringLength(150)]
        public string? UpdatedBy { get; set; }
    }

    /// <summary>
    /// IX_StatsFetch is a non-unique composite index on ComputeTypeName, then Updatetime. It serves
    /// queries that filter by compute type and range or order on time. A query on Updatetime alone
    /// cannot seek on it, because Updatetime is not the leading column.
    /// </summary>
    [Index(nameof(ComputeTypeName), nameof(Updatetime), IsUnique = false, Name = "IX_StatsFetch")]
    public class Stat : IMustHaveTenant
    {
        [Key] public int id { get; set; }

        [StringLength(25, ErrorMessage = "Description Max Length is 25")]
        public string? ComputeTypeName { get; set; }

        public DateTime Updatetime { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string? Username { get; set; } = null;

        public int ProcessorCount { get; set; }
        public int ProcessorInUse { get; set; }

        /// <summary>
        /// Memory and volume sizes are longs so counts beyond the int range fit. The class does not
        /// record their unit.
        /// </summary>
        public long PhysicalMemory { get; set; }
        public long AvailablePhysicalMemory { get; set; }
        public long VirtualMemory { get; set; }
        public long AvailableVirtualMemory { get; set; }
        public long MemoryInUse { get; set; }

        public long RootTotal { get; set; }
        public long RootAvailable { get; set; }
        public long UserTotal { get; set; }
        public long UserAvailable { get; set; }

        public float DiskReads { get; set; }

        public float DiskWrites { get; set; }

        public float NetworkReceived { get; set; }

        public float NetworkSent { get; set; }

        // Tracks the uptime stat
        [DisplayFormat(NullDisplayText = "", ApplyFormatInEditMode = true)]
        public double? Uptime { get; set; }

        [StringLength(20, ErrorMessage = "Description Max Length is 25")]
        public string?  OsVersion { get; set; }

        /// <summary>
        /// default! leaves TenantId null on a new object even though it is declared non-nullable,
        /// so it must be assigned before saving.
        /// </summary>
        public string TenantId { get; set; } = default!;

        [StringLength(50)]
        public string? InstanceId { get; set; }
    }
}
