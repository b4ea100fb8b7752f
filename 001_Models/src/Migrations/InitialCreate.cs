/*
 * Builds the SQL Server schema as one EF Core migration and takes it down again. Up creates every
 * table with its columns, primary keys, foreign keys and indexes. Down drops the same tables. EF
 * Core runs Up when the migration is applied and Down when the database is moved back before it,
 * and it executes the builder's operations in the order they are added. Most tables stand alone
 * with an int identity key. The AspNet* tables follow the ASP.NET Core Identity layout, and a few
 * child tables reach their parents through foreign keys, so creation and drop order matter only
 * for those pairs. The types, lengths and nullability declared here are what the database enforces
 * on every insert and update.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using NetTopologySuite.Geometries;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Tables are created before the tables whose foreign keys point at them; Down drops them
            // in the reverse order.

            migrationBuilder.CreateTable(
                name: "Activities",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ActivityDescription = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ActivityTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ComputeTypeName = table.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Username = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    // Id is an identity column: SQL Server assigns it on insert, starting at 1 and
                    // adding 1 per row, so inserts must not supply it. It is also the primary key,
                    // and with no other clustered index declared, SQL Server clusters the table on
                    // it. ComputeTypeName allows at most 25 characters and Username at most 50,
                    // and SQL Server rejects a longer value instead of trimming it. ActivityTime
                    // is datetime2, which stores no offset, so every writer has to use the same
                    // clock.
                    table.PrimaryKey("PK_Activities", x => x.Id);
                });

            // Stores group and user name pairs of up to 250 characters each, both nullable.
            // Nothing makes a pair unique, so the same group and user can be stored more than
            // once, and readers must tolerate duplicate pairs. The generated Id is the only key.
            migrationBuilder.CreateTable(
                name: "AppGroupUsers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    GroupName = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppGroupUsers", x => x.Id);
                });

            // The column names here are lower case with underscores (id, application_name,
            // user_session_id) and are stored exactly as written, so the entity mapping and any
            // raw SQL must spell them this way. The key is id, not Id. user_session_id is a plain
            // 50-character string with no foreign key, so the database does not check it against
            // the Sessions column of the same name.
            migrationBuilder.CreateTable(
                name: "AppStreamApps",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    application_name = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    user_session_id = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppStreamApps", x => x.id);
                });

            // Role rows keyed by a string Id. The key is nvarchar(450) because SQL Server caps a
            // clustered index key at 900 bytes and nvarchar takes two bytes per character.
            // AspNetRoleClaims.RoleId and AspNetUserRoles.RoleId use the same type, so their
            // foreign keys match. The database attaches no rule to ConcurrencyStamp; it is plain
            // text.
            migrationBuilder.CreateTable(
                name: "AspNetRoles",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ConcurrencyStamp = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Name = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    NormalizedName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // The key has no identity, so every insert must carry its own Id string.
                    // Changing the string type here would also require changing both RoleId
                    // columns that reference it.
                    table.PrimaryKey("PK_AspNetRoles", x => x.Id);
                });

            // User rows keyed by an nvarchar(450) string Id. AspNetUserClaims, AspNetUserLogins,
            // AspNetUserRoles, AspNetUserTokens and PortalUserRoles all reference this key with
            // cascade delete, so deleting a user also deletes that user's rows in those five
            // tables. Besides the standard identity columns, the table adds FirstName, LastName,
            // ProfilePicture (raw varbinary(max) bytes), TenantId, UsernameChangeLimit and
            // samAccountName. LockoutEnd is datetimeoffset and keeps its offset; the other date
            // columns in this migration are datetime2 and keep none.
            migrationBuilder.CreateTable(
                name: "AspNetUsers",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "int", nullable: false),
                    ConcurrencyStamp = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Email = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    EmailConfirmed = table.Column<bool>(type: "bit", nullable: false),
                    FirstName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LastName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LockoutEnabled = table.Column<bool>(type: "bit", nullable: false),
                    LockoutEnd = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    NormalizedEmail = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    NormalizedUserName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    PasswordHash = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PhoneNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PhoneNumberConfirmed = table.Column<bool>(type: "bit", nullable: false),
                    ProfilePicture = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                    SecurityStamp = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TwoFactorEnabled = table.Column<bool>(type: "bit", nullable: false),
                    UserName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    UsernameChangeLimit = table.Column<int>(type: "int", nullable: false),
                    samAccountName = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Like AspNetRoles, the key is a caller-supplied string, not an identity.
                    // AccessFailedCount and UsernameChangeLimit are NOT NULL ints, so a user saved
                    // without setting them stores 0.
                    table.PrimaryKey("PK_AspNetUsers", x => x.Id);
                });

            // Named roles, each with a required RoleName of up to 50 characters, an optional
            // RoleAdGroup of up to 100, an optional tag name and value pair, a TenantId and a long
            // run of NOT NULL bit flags. The flags have no database default, so every insert must
            // supply each one. Adding a flag later needs a default or a backfill for the rows
            // already present. PortalUserRoles links users to these rows by the int Id.
            migrationBuilder.CreateTable(
                name: "PortalRoles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RoleName = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    RoleAdGroup = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TagName = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    TagValue = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    SysAdmin = table.Column<bool>(type: "bit", nullable: false),
                    Create = table.Column<bool>(type: "bit", nullable: false),
                    Terminate = table.Column<bool>(type: "bit", nullable: false),
                    Restart = table.Column<bool>(type: "bit", nullable: false),
                    Restore = table.Column<bool>(type: "bit", nullable: false),
                    Rebuild = table.Column<bool>(type: "bit", nullable: false),
                    Migrate = table.Column<bool>(type: "bit", nullable: false),
                    StopStart = table.Column<bool>(type: "bit", nullable: false),
                    cType = table.Column<bool>(type: "bit", nullable: false),
                    cMode = table.Column<bool>(type: "bit", nullable: false),
                    Tags = table.Column<bool>(type: "bit", nullable: false),
                    cRebootHour = table.Column<bool>(type: "bit", nullable: false),
                    mApps = table.Column<bool>(type: "bit", nullable: false),
                    mUpdate = table.Column<bool>(type: "bit", nullable: false),
                    mUsers = table.Column<bool>(type: "bit", nullable: false),
                    Reports = table.Column<bool>(type: "bit", nullable: false),
                    aUser = table.Column<bool>(type: "bit", nullable: false),
                    iUsers = table.Column<bool>(type: "bit", nullable: false),
                    StopStartFleet = table.Column<bool>(type: "bit", nullable: false),
                    EndSession = table.Column<bool>(type: "bit", nullable: false),
                    ChangeFleet = table.Column<bool>(type: "bit", nullable: false),
                    ResetProfile = table.Column<bool>(type: "bit", nullable: false),
                    EDUser = table.Column<bool>(type: "bit", nullable: false),
                    ViewUsers = table.Column<bool>(type: "bit", nullable: false),
                    ViewTasks = table.Column<bool>(type: "bit", nullable: false),
                    ViewResources = table.Column<bool>(type: "bit", nullable: false),
                    ViewOptions = table.Column<bool>(type: "bit", nullable: false),
                    ViewActivity = table.Column<bool>(type: "bit", nullable: false),
                    ViewDashboard = table.Column<bool>(type: "bit", nullable: false),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // This int Id is the principal for PortalUserRoles.RoleId. Deleting a role row
                    // cascades to its user links.
                    table.PrimaryKey("PK_PortalRoles", x => x.Id);
                });

            // Each row is a profile that AutoProvisionTags rows attach to through ProfileId, and
            // deleting a profile cascades to its tags. AutoDeleteDays and AutoDeleteSafetyDays are
            // nullable ints, so readers must handle a missing value as distinct from 0.
            // EncryptRoot and EncryptUser are required bits. Mode is unbounded text, while the
            // identifier columns beside it are capped at 50 characters.
            migrationBuilder.CreateTable(
                name: "AutoProvision",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AccountId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    AutoDeleteDays = table.Column<int>(type: "int", nullable: true),
                    AutoDeleteSafetyDays = table.Column<int>(type: "int", nullable: true),
                    BundleId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    DirectoryId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    EncryptRoot = table.Column<bool>(type: "bit", nullable: false),
                    EncryptUser = table.Column<bool>(type: "bit", nullable: false),
                    GroupName = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Mode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Region = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdateTime = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AutoProvision", x => x.Id);
                });

            // App catalogue rows. AppName, AppGroup, GroupName and Type are capped at 100
            // characters, while AppIconB64, the launch, license and upgrade fields and Version are
            // unbounded. LicenseCount, UseCount and ExpirationPeriod are nullable, so none of them
            // reads as 0 by default. CloudplayerApp, DynamicApp and WorkSpaceApp are required bits
            // that every insert must set. No column is unique, so two rows may carry the same
            // AppName.
            migrationBuilder.CreateTable(
                name: "AvailableApps",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AppGroup = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    AppIconB64 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AppName = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    CloudplayerApp = table.Column<bool>(type: "bit", nullable: false),
                    DynamicApp = table.Column<bool>(type: "bit", nullable: false),
                    ExpirationPeriod = table.Column<int>(type: "int", nullable: true),
                    GroupName = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    LaunchCmd = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LaunchPath = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LicenseCount = table.Column<int>(type: "int", nullable: true),
                    LicenseGuid = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SourceFile = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Type = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    UpgradeLicenseGuid = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpgradeType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpgradeUrl = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UseCount = table.Column<int>(type: "int", nullable: true),
                    Version = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    WorkSpaceApp = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AvailableApps", x => x.Id);
                });

            // Per-account settings. AccountId and Account are capped at 50 characters, and each
            // feature switch is a required bit. Nothing enforces one row per AccountId, and no
            // foreign key ties this AccountId to the AccountId columns of other tables, so the
            // database does not check that they match. Widths differ between tables:
            // Bundles.AccountId and Directories.AccountId allow 20 characters against 50 here, so
            // a value that fits here may be rejected there.
            migrationBuilder.CreateTable(
                name: "AWSAccounts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ADIntegrated = table.Column<bool>(type: "bit", nullable: false),
                    Account = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    AccountId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    AliasName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AppStream = table.Column<bool>(type: "bit", nullable: false),
                    AppStreamBucket = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AppStreamGrpContext = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    AppStreamSettings = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    CostBucket = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CostOptimizer = table.Column<bool>(type: "bit", nullable: false),
                    DefaultRegion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DryRun = table.Column<bool>(type: "bit", nullable: false),
                    LogGroup = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    MasterAccount = table.Column<bool>(type: "bit", nullable: false),
                    Password = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    RoleToAssum = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    WorkSpaces = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AWSAccounts", x => x.Id);
                });

            // A row made only of required bit flags plus the generated Id. It has no TenantId or
            // other scoping column, and nothing in the schema limits how many rows the table
            // holds.
            migrationBuilder.CreateTable(
                name: "BundleFilters",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Graphics = table.Column<bool>(type: "bit", nullable: false),
                    GraphicsPro = table.Column<bool>(type: "bit", nullable: false),
                    Linux = table.Column<bool>(type: "bit", nullable: false),
                    Office2010 = table.Column<bool>(type: "bit", nullable: false),
                    Office2013 = table.Column<bool>(type: "bit", nullable: false),
                    Office2016 = table.Column<bool>(type: "bit", nullable: false),
                    Office2019 = table.Column<bool>(type: "bit", nullable: false),
                    PCoIP = table.Column<bool>(type: "bit", nullable: false),
                    Performance = table.Column<bool>(type: "bit", nullable: false),
                    Power = table.Column<bool>(type: "bit", nullable: false),
                    PowerPro = table.Column<bool>(type: "bit", nullable: false),
                    Standard = table.Column<bool>(type: "bit", nullable: false),
                    Value = table.Column<bool>(type: "bit", nullable: false),
                    WSP = table.Column<bool>(type: "bit", nullable: false),
                    Windows10 = table.Column<bool>(type: "bit", nullable: false),
                    Windows19 = table.Column<bool>(type: "bit", nullable: false),
                    Windows7 = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BundleFilters", x => x.Id);
                });

            // Bundle records scoped by AccountId (20 characters), Region (50) and TenantId.
            // LastUpdated is nullable, while UpdateTime is required on every insert. NumberInUse
            // is nullable. BundleId is an ordinary, non-unique string, not a key, so the same
            // BundleId can appear under several accounts or regions.
            migrationBuilder.CreateTable(
                name: "Bundles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AccountId = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    BundleId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    ComputeType = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Description = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    ImageId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    LastUpdated = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Name = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    NumberInUse = table.Column<int>(type: "int", nullable: true),
                    Owner = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Region = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    RootStorage = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdateTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UserStorage = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Bundles", x => x.Id);
                });

            // Alert rows with a required AlertTime and EventCount. WorkSpaceId is a required int
            // with no foreign key, so the database neither checks the number against another table
            // nor removes alerts when some other row is deleted.
            migrationBuilder.CreateTable(
                name: "ComputeAlerts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AlertTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    EventCount = table.Column<int>(type: "int", nullable: false),
                    Username = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    WorkSpace = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    WorkSpaceId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ComputeAlerts", x => x.Id);
                });

            // Per-tenant text settings. Every string is nullable and unbounded, and PasswordLength
            // is a nullable int, so an all-null row is valid. LowerCase, UpperCase, Number and
            // SpecialChar are stored as strings, not bits or counts, so readers compare or parse
            // text. Names such as PageTital are the literal column names and must match the entity
            // mapping exactly.
            migrationBuilder.CreateTable(
                name: "CustomPasswords",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ButtonText = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ConfirmPassword = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CurrentPassword = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Domain = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EmailText = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    InstructionText = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LowerCase = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    NewPassword = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Number = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PageTital = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PasswordLength = table.Column<int>(type: "int", nullable: true),
                    PasswordLengthText = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PasswordText = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SpecialChar = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Subject = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpperCase = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomPasswords", x => x.Id);
                });

            // Tenant-level options that mix required bits, required ints (PasswordExpiryDays,
            // UpdateFrequency) and nullable ints (EventsToDisplay, LogLevel). The required ints
            // have no database default, so an entity saved without setting them stores 0.
            // EIMSecret and the three endpoint columns are unbounded text.
            migrationBuilder.CreateTable(
                name: "CustomSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AlternateEmailAdAttribute = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AutoDeleteSimulate = table.Column<bool>(type: "bit", nullable: false),
                    CustomKMSKey = table.Column<bool>(type: "bit", nullable: false),
                    DisableEncryptByDefault = table.Column<bool>(type: "bit", nullable: false),
                    DisplayRealName = table.Column<bool>(type: "bit", nullable: false),
                    DisplayUsername = table.Column<bool>(type: "bit", nullable: false),
                    EIMEndPoint = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EIMSecret = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EventsToDisplay = table.Column<int>(type: "int", nullable: true),
                    GetAlterateEmailFromAD = table.Column<bool>(type: "bit", nullable: false),
                    LogLevel = table.Column<int>(type: "int", nullable: true),
                    MMR = table.Column<bool>(type: "bit", nullable: false),
                    NonWorkSpacePasswordReminder = table.Column<bool>(type: "bit", nullable: false),
                    PasswordExpiryDays = table.Column<int>(type: "int", nullable: false),
                    PasswordExpirySimulate = table.Column<bool>(type: "bit", nullable: false),
                    ShowAuditLog = table.Column<bool>(type: "bit", nullable: false),
                    SlackEndPoint = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TeamsEndPoint = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TerminateStandby = table.Column<bool>(type: "bit", nullable: false),
                    UpdateFrequency = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomSettings", x => x.Id);
                });

            // Directory records. Most identifiers are capped at 50 characters, DirectoryOU at 350
            // and ConnectionAlias at 250. StandByDirectoryId allows only 25, so a standby id
            // longer than 25 characters cannot be stored even though DirectoryId itself allows 50.
            // Subnet1FreeIp, Subnet2FreeIp and WorkSpaces are nullable ints. Remove,
            // ReplicateToStandBy and UpdateTime are required.
            migrationBuilder.CreateTable(
                name: "Directories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AccountId = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    ConnectionAlias = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    DirectoryAlias = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    DirectoryCode = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    DirectoryId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    DirectoryName = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    DirectoryOU = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    DirectoryRegion = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    DirectoryType = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Remove = table.Column<bool>(type: "bit", nullable: false),
                    ReplicateToStandBy = table.Column<bool>(type: "bit", nullable: false),
                    StandByDirectoryId = table.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: true),
                    Subnet1 = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Subnet1FreeIp = table.Column<int>(type: "int", nullable: true),
                    Subnet2 = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Subnet2FreeIp = table.Column<int>(type: "int", nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdateTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    WorkSpaces = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Directories", x => x.Id);
                });

            // Unlike most tables here, several strings are NOT NULL: Account (50), DirectoryId
            // (50), Domain (250), NetBios (50) and Password (unbounded). SQL Server rejects an
            // insert that leaves any of them null. SyncCookie is nullable and unbounded.
            // DirectoryId has no foreign key and no uniqueness, so several rows may name the same
            // directory.
            migrationBuilder.CreateTable(
                name: "DirectoryAccounts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ADIntegrated = table.Column<bool>(type: "bit", nullable: false),
                    Account = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    COBucket = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    DefaultOu = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    DirectoryId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Domain = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: false),
                    DryRun = table.Column<bool>(type: "bit", nullable: false),
                    Hide = table.Column<bool>(type: "bit", nullable: false),
                    KMSKey = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    NetBios = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Password = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    SyncCookie = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DirectoryAccounts", x => x.Id);
                });

            // Per-workspace rows keyed by DirectoryWorkspaceId instead of Id; Tags rows point at
            // that column and cascade with it. Most columns are nullable, but AutoChangePending,
            // AutoStopMinutes, Orphaned, SecondaryWorkSpace and Updatetime are required.
            // RebootTime is a SQL time column, which holds only values from zero up to just under
            // 24 hours, so a TimeSpan of a day or more, or a negative one, fails on save. AM, AP
            // and Uptime are float and therefore approximate.
            migrationBuilder.CreateTable(
                name: "DirectoryWorkspaces",
                columns: table => new
                {
                    DirectoryWorkspaceId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ADEnabled = table.Column<bool>(type: "bit", nullable: true),
                    AM = table.Column<double>(type: "float", nullable: true),
                    AP = table.Column<double>(type: "float", nullable: true),
                    AccessIp = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    Account = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    AlertCount = table.Column<int>(type: "int", nullable: true),
                    AlternateEmail = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    ApProfileId = table.Column<int>(type: "int", nullable: true),
                    AutoChangeAlertTime = table.Column<DateTime>(type: "datetime2", nullable: true),
                    AutoChangePending = table.Column<bool>(type: "bit", nullable: false),
                    AutoStopMinutes = table.Column<int>(type: "int", nullable: false),
                    BundleId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    ChangeTypeTo = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    ComputeTypeName = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    ComputerName = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    ConnectionState = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    CreateDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    DirectoryId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Email = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    ErrorMessage = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    GivenName = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    IpAddress = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    LastConnect = table.Column<DateTime>(type: "datetime2", nullable: true),
                    LastReboot = table.Column<DateTime>(type: "datetime2", nullable: true),
                    LoginIpAddress = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    OriginalType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Orphaned = table.Column<bool>(type: "bit", nullable: false),
                    OsVersion = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Protocol = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RebootTime = table.Column<TimeSpan>(type: "time", nullable: true),
                    Reboothour = table.Column<int>(type: "int", nullable: true),
                    RegCode = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Region = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    RootVolume = table.Column<int>(type: "int", nullable: true),
                    RunningMode = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    SecondaryWorkSpId = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    SecondaryWorkSpace = table.Column<bool>(type: "bit", nullable: false),
                    State = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Surname = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Updatetime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Uptime = table.Column<double>(type: "float", nullable: true),
                    UserVolume = table.Column<int>(type: "int", nullable: true),
                    Username = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    WorkSpId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    // DirectoryWorkspaceId is the clustered key and the principal column of
                    // FK_Tags_DirectoryWorkspaces_DirectoryWorkspaceId. Renaming or retyping it
                    // means changing that foreign key and Tags.DirectoryWorkspaceId as well.
                    table.PrimaryKey("PK_DirectoryWorkspaces", x => x.DirectoryWorkspaceId);
                });

            // Usage rows with a required Date, BillableHours and Sessions. The workspace is named
            // twice, by the string WorkspaceID and the nullable int WorkSpaceDirectoryId, and
            // neither is a foreign key. The composite index created further down on these two
            // columns is what serves lookups by workspace. Nothing makes a workspace and Date pair
            // unique, so the same pair can appear in several rows.
            migrationBuilder.CreateTable(
                name: "DorlafenHours",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AccountId = table.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: true),
                    BillableHours = table.Column<int>(type: "int", nullable: false),
                    Bundle = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Date = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Directory = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Mode = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    Region = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Sessions = table.Column<int>(type: "int", nullable: false),
                    WorkSpaceDirectoryId = table.Column<int>(type: "int", nullable: true),
                    WorkspaceID = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DorlafenHours", x => x.Id);
                });

            // Template text per TenantId. Every string is nullable and unbounded, and DisableEmail
            // is the only required column. TemplateName is nvarchar(max), so it cannot be an index
            // key without a type change, and nothing stops two rows in one tenant from sharing a
            // name.
            migrationBuilder.CreateTable(
                name: "EmailTemplates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ButtonText = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ConfirmPassword = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CurrentPassword = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DisableEmail = table.Column<bool>(type: "bit", nullable: false),
                    Email = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    NewPassword = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PageTital = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Paragraph1 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Paragraph2 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Paragraph3 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Paragraph4 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PasswordText = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Subject = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TemplateName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmailTemplates", x => x.Id);
                });

            // Event rows with a required EventDateTime and an int EventType. The database places
            // no constraint on EventType's values, so any int the application writes is stored.
            // ActionRequired and Archived are required bits. EventName is capped at 200
            // characters, and Message is unbounded. There is no index beyond the primary key, so
            // filtering by date, tenant or type reads the whole clustered index.
            migrationBuilder.CreateTable(
                name: "EventLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ActionRequired = table.Column<bool>(type: "bit", nullable: false),
                    Archived = table.Column<bool>(type: "bit", nullable: false),
                    EventBy = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    EventDateTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    EventName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    EventType = table.Column<int>(type: "int", nullable: false),
                    Message = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Username = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    WorkSpace = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EventLogs", x => x.Id);
                });

            // Fleet rows in which every string, Name and Region included, is nvarchar(max). Such
            // columns cannot be index keys, so lookups by Name scan the table. Available, Desired,
            // InUse and Running are nullable here but required in FleetUsage, so copying them from
            // here to there needs a value for null. CreatedTime, UpdateTime and Remove are
            // required.
            migrationBuilder.CreateTable(
                name: "Fleets",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AccountID = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Arn = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Available = table.Column<int>(type: "int", nullable: true),
                    CreatedTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Desired = table.Column<int>(type: "int", nullable: true),
                    DisplayName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FleetType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ImageName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    InUse = table.Column<int>(type: "int", nullable: true),
                    InstanceType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Region = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Remove = table.Column<bool>(type: "bit", nullable: false),
                    Running = table.Column<int>(type: "int", nullable: true),
                    Status = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdateTime = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Fleets", x => x.Id);
                });

            // Snapshot rows with a required Date and four required counts: Available, Desired,
            // InUse and Running. FleetName, AccountId, Image and Region are unbounded text, and no
            // foreign key ties a row to Fleets, so deleting a fleet row leaves these rows
            // untouched.
            migrationBuilder.CreateTable(
                name: "FleetUsage",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AccountId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Available = table.Column<int>(type: "int", nullable: false),
                    Date = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Desired = table.Column<int>(type: "int", nullable: false),
                    FleetName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Image = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    InUse = table.Column<int>(type: "int", nullable: false),
                    Region = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Running = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FleetUsage", x => x.Id);
                });

            // Cost and usage rows per workspace. HourlyCost, InitialCost, MonthlyCost and
            // TotalCost are nullable decimal(18,2) values, which hold up to 16 digits before the
            // point and exactly 2 after, so finer fractions do not survive a save. BillableHours,
            // UsageThreshold, DateFetched and DorlafenCostOptimiser are required. As in the usage
            // table above, the workspace is given by WorkspaceID and WorkSpaceDirectoryId with no
            // foreign key, and the two are indexed together below.
            migrationBuilder.CreateTable(
                name: "Hours",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AccountId = table.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: true),
                    BillableHours = table.Column<int>(type: "int", nullable: false),
                    BundleType = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    ChangeReported = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    DateFetched = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Directory = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    DorlafenCostOptimiser = table.Column<bool>(type: "bit", nullable: false),
                    HourlyCost = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    InitialCost = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    InitialMode = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    MonthlyCost = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    NewMode = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Region = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    TotalCost = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    UsageThreshold = table.Column<int>(type: "int", nullable: false),
                    WorkSpaceDirectoryId = table.Column<int>(type: "int", nullable: true),
                    WorkspaceID = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Hours", x => x.Id);
                });

            // Image rows. Name is the only required string, at up to 256 characters. Region is
            // capped at 30, narrower than the 50 used for Region in most other tables, so a region
            // value from elsewhere may not fit. UpdateAvailable is a required bit, and Updates is
            // unbounded text. ImageId is not unique.
            migrationBuilder.CreateTable(
                name: "Images",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Account = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    Description = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    ErrorCode = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    ErrorMessage = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    ImageId = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    Name = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    OperatingSystem = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    Region = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    RequiredTenancy = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    State = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdateAvailable = table.Column<bool>(type: "bit", nullable: false),
                    Updates = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Images", x => x.Id);
                });

            // Configuration rows keyed by a uniqueidentifier with no identity and no default, so
            // the inserting side supplies the Guid. ADPwd, ADUser, FQDN, NetBiosName and Region
            // are NOT NULL strings. The bit flags and the ints APFrequency, APIJitter, APIRetry,
            // ASTimeout and LicenseCount are also required, along with CreatedTime, ExpiryTime and
            // UpdateTime. Creating a row therefore needs all of these. Nothing in the schema
            // limits the table to a single row.
            migrationBuilder.CreateTable(
                name: "PortalConfiguration",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ADPwd = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: false),
                    ADUser = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: false),
                    APFrequency = table.Column<int>(type: "int", nullable: false),
                    APIJitter = table.Column<int>(type: "int", nullable: false),
                    APIRetry = table.Column<int>(type: "int", nullable: false),
                    ASTimeout = table.Column<int>(type: "int", nullable: false),
                    AccountId = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    ActivityReporting = table.Column<bool>(type: "bit", nullable: false),
                    AdminGroup = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    AlternateEmail = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    AppGroup = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    AppStream = table.Column<bool>(type: "bit", nullable: false),
                    AppStreamAppGroup = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    AppStreamBucket = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    AppStreamGrpContext = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    AppStreamSettings = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    Applications = table.Column<bool>(type: "bit", nullable: false),
                    Authority = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    AutoChange = table.Column<bool>(type: "bit", nullable: false),
                    AutoDelete = table.Column<bool>(type: "bit", nullable: false),
                    AutoDeleteAutoStop = table.Column<bool>(type: "bit", nullable: false),
                    AutoDeleteDays = table.Column<int>(type: "int", nullable: true),
                    AutoDeleteEnabledDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    AutoDeleteSafetyDays = table.Column<int>(type: "int", nullable: true),
                    AutoProvision = table.Column<bool>(type: "bit", nullable: false),
                    AwsBundles = table.Column<bool>(type: "bit", nullable: false),
                    COFormat2 = table.Column<bool>(type: "bit", nullable: false),
                    COVersion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ClientId = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    ClientSecret = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    CloudPaging = table.Column<bool>(type: "bit", nullable: false),
                    CostBucket = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    CostOptimizer = table.Column<bool>(type: "bit", nullable: false),
                    CreatedTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    DameWare = table.Column<bool>(type: "bit", nullable: false),
                    DefaultUserOU = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    DisableDeleteComputerObject = table.Column<bool>(type: "bit", nullable: false),
                    DisableLDAPs = table.Column<bool>(type: "bit", nullable: false),
                    DisableScheduler = table.Column<bool>(type: "bit", nullable: false),
                    DisableSelfService = table.Column<bool>(type: "bit", nullable: false),
                    DryRun = table.Column<bool>(type: "bit", nullable: false),
                    DynAppPath = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    DynamicApps = table.Column<bool>(type: "bit", nullable: false),
                    EnableAwsSecrets = table.Column<bool>(type: "bit", nullable: false),
                    ExpiryTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    FQDN = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: false),
                    Forest = table.Column<bool>(type: "bit", nullable: false),
                    ForestAccount = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    ForestPassword = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    FromEmail = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    GlobalAST = table.Column<bool>(type: "bit", nullable: false),
                    HAMaster = table.Column<bool>(type: "bit", nullable: false),
                    HASql = table.Column<bool>(type: "bit", nullable: false),
                    HAWeb = table.Column<bool>(type: "bit", nullable: false),
                    HMU = table.Column<int>(type: "int", nullable: true),
                    HPU = table.Column<int>(type: "int", nullable: true),
                    Hash = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LMU = table.Column<int>(type: "int", nullable: true),
                    LPU = table.Column<int>(type: "int", nullable: true),
                    LicenseCheckFailedCount = table.Column<int>(type: "int", nullable: true),
                    LicenseCount = table.Column<int>(type: "int", nullable: false),
                    LogGroup = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    LoginButtonName = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    MSRA = table.Column<bool>(type: "bit", nullable: false),
                    MultiAccount = table.Column<bool>(type: "bit", nullable: false),
                    MultiRegion = table.Column<bool>(type: "bit", nullable: false),
                    NetBiosName = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: false),
                    NonForestHasRun = table.Column<bool>(type: "bit", nullable: false),
                    NumecentAccount = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    NumecentPassword = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    OIDCAuthentication = table.Column<bool>(type: "bit", nullable: false),
                    OnPremise = table.Column<bool>(type: "bit", nullable: false),
                    PEmails = table.Column<bool>(type: "bit", nullable: false),
                    PortalURL = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    PreferredDomain = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    ProxyAddress = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    RDP = table.Column<bool>(type: "bit", nullable: false),
                    Reboot = table.Column<bool>(type: "bit", nullable: false),
                    RebootTag = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    Region = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: false),
                    RemotePwd = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    RemoteUser = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    ReportEmail = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    RetentionDays = table.Column<int>(type: "int", nullable: true),
                    SMTPPort = table.Column<int>(type: "int", nullable: true),
                    SMTPPwd = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    SMTPServer = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    SMTPTLS = table.Column<bool>(type: "bit", nullable: false),
                    SMTPUser = table.Column<string>(type: "nvarchar(350)", maxLength: 350, nullable: true),
                    Salt = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SecretName = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    SecretRegion = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    ServiceUpdateFrequency = table.Column<int>(type: "int", nullable: true),
                    SessionTimeout = table.Column<int>(type: "int", nullable: true),
                    TagNames = table.Column<bool>(type: "bit", nullable: false),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TimeOffset = table.Column<int>(type: "int", nullable: true),
                    UnhealthyReboot = table.Column<bool>(type: "bit", nullable: false),
                    UpdateComputerDescription = table.Column<bool>(type: "bit", nullable: false),
                    UpdateTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UseSystemProxy = table.Column<bool>(type: "bit", nullable: false),
                    UserChangePassword = table.Column<bool>(type: "bit", nullable: false),
                    UserMigrate = table.Column<bool>(type: "bit", nullable: false),
                    UserRebuild = table.Column<bool>(type: "bit", nullable: false),
                    UserRestore = table.Column<bool>(type: "bit", nullable: false),
                    Version = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    WorkSpaces = table.Column<bool>(type: "bit", nullable: false),
                    Wsus = table.Column<bool>(type: "bit", nullable: false),
                    WsusHttps = table.Column<bool>(type: "bit", nullable: false),
                    WsusPort = table.Column<int>(type: "int", nullable: true),
                    WsusUrl = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: true),
                    isValid = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // The clustered primary key is the Guid Id. Unlike the int tables, no value is
                    // generated by the database.
                    table.PrimaryKey("PK_PortalConfiguration", x => x.Id);
                });

            // Task rows that TaskTags reference by Id with cascade delete. Step is a required int,
            // and the progress bits (Completed, EmailSent, UserCreated, WorkSpaceCreated and the
            // rest) are required. ActionDateTime and ActionTime are nullable. ActionTime is a SQL
            // time column, so it holds only values under 24 hours. WorkSpaceDirectoryId is a
            // nullable int with no foreign key. Lower-case names such as message and workspaceid
            // are the real column names.
            migrationBuilder.CreateTable(
                name: "PortalTasks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Account = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    ActionDateTime = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ActionTime = table.Column<TimeSpan>(type: "time", nullable: true),
                    BundleId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Company = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Completed = table.Column<bool>(type: "bit", nullable: false),
                    CopyUser = table.Column<bool>(type: "bit", nullable: false),
                    CreateOU = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    CreateUser = table.Column<bool>(type: "bit", nullable: false),
                    CreateWorkpace = table.Column<bool>(type: "bit", nullable: false),
                    DeleteComputerObject = table.Column<bool>(type: "bit", nullable: false),
                    Department = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    DirectoryId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Email = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: true),
                    EmailSent = table.Column<bool>(type: "bit", nullable: false),
                    EncryptRoot = table.Column<bool>(type: "bit", nullable: false),
                    EncryptUser = table.Column<bool>(type: "bit", nullable: false),
                    FirstName = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Initiator = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    InitiatorEmail = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    JobTitle = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Password = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Reboot = table.Column<bool>(type: "bit", nullable: false),
                    RunningMode = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Step = table.Column<int>(type: "int", nullable: false),
                    Surname = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    T1N = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    T1V = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    T2N = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    T2V = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    T3N = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    T3V = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdateTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UserCreated = table.Column<bool>(type: "bit", nullable: false),
                    UserName = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    UserToCopy = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                    WorkSpaceCreated = table.Column<bool>(type: "bit", nullable: false),
                    WorkSpaceDirectoryId = table.Column<int>(type: "int", nullable: true),
                    message = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    originalcomputername = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    workspaceid = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PortalTasks", x => x.Id);
                });

            // Log rows with a required TimeStamp, a required int DynamicJitter and a required
            // Exceeded bit. Accountid and Regionid keep their literal casing and are unbounded
            // text, so they cannot be index keys as declared.
            migrationBuilder.CreateTable(
                name: "RateExceededLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Accountid = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DynamicJitter = table.Column<int>(type: "int", nullable: false),
                    Exceeded = table.Column<bool>(type: "bit", nullable: false),
                    Regionid = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TimeStamp = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RateExceededLogs", x => x.Id);
                });

            // Rows with required Created and Updated times and three required bits.
            // WorkSpaceDirectoryId is a required int without a foreign key, so the database
            // neither checks it nor deletes these rows when another row goes away. CurrentState is
            // free text.
            migrationBuilder.CreateTable(
                name: "RebootLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AlertLogged = table.Column<bool>(type: "bit", nullable: false),
                    Created = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CurrentState = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Rebooted = table.Column<bool>(type: "bit", nullable: false),
                    RecoveryReboot = table.Column<bool>(type: "bit", nullable: false),
                    Updated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    WorkSpaceDirectoryId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RebootLogs", x => x.Id);
                });

            // Audit rows in which Code is capped at 6 characters and RegistrationCode at 25; a
            // longer value makes the insert fail. Completed, Expired and EventTime are required.
            // The database computes nothing for Expired; it holds whatever the application writes.
            migrationBuilder.CreateTable(
                name: "RebootRequestAudits",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Code = table.Column<string>(type: "nvarchar(6)", maxLength: 6, nullable: true),
                    Completed = table.Column<bool>(type: "bit", nullable: false),
                    Domain = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    EventTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Expired = table.Column<bool>(type: "bit", nullable: false),
                    RegistrationCode = table.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: true),
                    Username = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RebootRequestAudits", x => x.Id);
                });

            // Rows pairing RegionName with SystemName and DrRegionName, each up to 50 characters,
            // plus a required AppStreamAvailable bit. No column is unique, so a region can be
            // listed twice. There is no TenantId.
            migrationBuilder.CreateTable(
                name: "Regions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AppStreamAvailable = table.Column<bool>(type: "bit", nullable: false),
                    DrRegionName = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    RegionName = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    SystemName = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Regions", x => x.Id);
                });

            // Session records whose lower-case, underscored column names must be used exactly as
            // written. DateReceived, session_start_time, session_end_time,
            // session_duration_in_seconds and the five bits are required, while
            // max_session_duration is nullable. session_duration_in_seconds is an int, so it holds
            // at most 2,147,483,647 seconds, about 68 years. client_ip_addresses, fleet_name and
            // stack_name allow 255 characters, and user_session_id allows 50.
            migrationBuilder.CreateTable(
                name: "Sessions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Application = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    DateReceived = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Region = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    application_settings_enabled = table.Column<bool>(type: "bit", nullable: false),
                    authentication_type = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    authentication_type_user_id = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    aws_account_id = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    client_ip_addresses = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    connected_at_least_once = table.Column<bool>(type: "bit", nullable: false),
                    domain_joined = table.Column<bool>(type: "bit", nullable: false),
                    eni_private_ip_address = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    fleet_name = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    google_drive_enabled = table.Column<bool>(type: "bit", nullable: false),
                    home_folders_storage_location = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    instance_type = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    max_session_duration = table.Column<int>(type: "int", nullable: true),
                    one_drive_enabled = table.Column<bool>(type: "bit", nullable: false),
                    session_duration_in_seconds = table.Column<int>(type: "int", nullable: false),
                    session_end_time = table.Column<DateTime>(type: "datetime2", nullable: false),
                    session_start_time = table.Column<DateTime>(type: "datetime2", nullable: false),
                    session_type = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    stack_name = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    stream_view = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    user_arn = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: true),
                    user_id = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    user_session_id = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    user_settings_clipboard_copy_from_local_device = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    user_settings_clipboard_copy_to_local_device = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    user_settings_file_download = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    user_settings_file_upload = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    user_settings_printing_to_local_device = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sessions", x => x.Id);
                });

            // Resource snapshots keyed by lower-case id. The memory and storage figures are
            // bigint, so they hold values above 2,147,483,647. ProcessorCount and ProcessorInUse
            // are plain ints. ComputeTypeName (25 characters) and Updatetime are the two columns
            // of IX_StatsFetch below. Uptime is a nullable float.
            migrationBuilder.CreateTable(
                name: "Stats",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AvailablePhysicalMemory = table.Column<long>(type: "bigint", nullable: false),
                    AvailableVirtualMemory = table.Column<long>(type: "bigint", nullable: false),
                    ComputeTypeName = table.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: true),
                    MemoryInUse = table.Column<long>(type: "bigint", nullable: false),
                    OsVersion = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    PhysicalMemory = table.Column<long>(type: "bigint", nullable: false),
                    ProcessorCount = table.Column<int>(type: "int", nullable: false),
                    ProcessorInUse = table.Column<int>(type: "int", nullable: false),
                    RootAvailable = table.Column<long>(type: "bigint", nullable: false),
                    RootTotal = table.Column<long>(type: "bigint", nullable: false),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Updatetime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Uptime = table.Column<double>(type: "float", nullable: true),
                    UserAvailable = table.Column<long>(type: "bigint", nullable: false),
                    UserTotal = table.Column<long>(type: "bigint", nullable: false),
                    Username = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    VirtualMemory = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // The key column is lower-case id, and the constraint name is PK_Stats.
                    table.PrimaryKey("PK_Stats", x => x.id);
                });

            // Tag names referenced by TagValues.TagNameId; deleting a name cascades to its values.
            // Name is capped at 50 characters and is not unique, so two rows may share a name, and
            // their values are told apart only by TagNameId. FixedValues is a required bit.
            migrationBuilder.CreateTable(
                name: "TagNames",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    FixedValues = table.Column<bool>(type: "bit", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TagNames", x => x.Id);
                });

            // Tenant rows keyed by an nvarchar(450) string Id. Only TenantConfigOption declares a
            // foreign key to this table. Every other TenantId column in this migration is
            // nvarchar(max) with no constraint, so the database does not check those values
            // against Tenants.
            migrationBuilder.CreateTable(
                name: "Tenants",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // A string key with no identity: each insert supplies its own Id.
                    table.PrimaryKey("PK_Tenants", x => x.Id);
                });

            // Per-user rows of required bits. UserId is nullable, unbounded text with no foreign
            // key to AspNetUsers, so deleting a user leaves the user's row here, and nothing stops
            // two rows for the same UserId.
            migrationBuilder.CreateTable(
                name: "UserTileConfigurations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AlwaysOn = table.Column<bool>(type: "bit", nullable: false),
                    AutoStop = table.Column<bool>(type: "bit", nullable: false),
                    AvailableIPs = table.Column<bool>(type: "bit", nullable: false),
                    Connected = table.Column<bool>(type: "bit", nullable: false),
                    DisabledUser = table.Column<bool>(type: "bit", nullable: false),
                    Disconnects = table.Column<bool>(type: "bit", nullable: false),
                    Healthy = table.Column<bool>(type: "bit", nullable: false),
                    Licenses = table.Column<bool>(type: "bit", nullable: false),
                    Orphaned = table.Column<bool>(type: "bit", nullable: false),
                    OutStandingTasks = table.Column<bool>(type: "bit", nullable: false),
                    RateExceptions = table.Column<bool>(type: "bit", nullable: false),
                    Recommendations = table.Column<bool>(type: "bit", nullable: false),
                    StandbyWorkSpaces = table.Column<bool>(type: "bit", nullable: false),
                    Stopped = table.Column<bool>(type: "bit", nullable: false),
                    UnHealthy = table.Column<bool>(type: "bit", nullable: false),
                    Unused = table.Column<bool>(type: "bit", nullable: false),
                    UserId = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserTileConfigurations", x => x.Id);
                });

            // Charge rates keyed by ChargeeId instead of Id. Hourly, Initial and Monthly are
            // required decimal(18,2) values with at most two fractional digits. UsageThreshold is
            // nullable here but required in Hours, so copying it across needs a value for null.
            // Bundle, Region, Root and User are unbounded text.
            migrationBuilder.CreateTable(
                name: "WorkspaceCharges",
                columns: table => new
                {
                    ChargeeId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Bundle = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Hourly = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Initial = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Monthly = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Region = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Root = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UsageThreshold = table.Column<int>(type: "int", nullable: true),
                    User = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // The constraint is named PK_WorkspaceCharges, and its column is ChargeeId.
                    table.PrimaryKey("PK_WorkspaceCharges", x => x.ChargeeId);
                });

            // Creation and deletion log rows with a required LogDate plus separate required Month
            // and Year ints. The schema does not derive Month and Year from LogDate, so the writer
            // has to set all three consistently; a LogDate in March, for example, goes with Month
            // 3 and that date's year.
            migrationBuilder.CreateTable(
                name: "WorkspaceProvisionLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Creation = table.Column<bool>(type: "bit", nullable: false),
                    Deletion = table.Column<bool>(type: "bit", nullable: false),
                    LogDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Month = table.Column<int>(type: "int", nullable: false),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Username = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    WorkspaceId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Year = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkspaceProvisionLogs", x => x.Id);
                });

            // Log rows with a required LogDateTime and int LogSource and Severity columns that the
            // database does not constrain. LineNumber is nullable, and Exception, Location, Method
            // and the other strings are unbounded. With no index beyond the key, filtering by
            // severity or time reads the whole table.
            migrationBuilder.CreateTable(
                name: "WsmLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ActionRequired = table.Column<bool>(type: "bit", nullable: false),
                    EventBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EventName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Exception = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LineNumber = table.Column<int>(type: "int", nullable: true),
                    Location = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LogDateTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    LogSource = table.Column<int>(type: "int", nullable: false),
                    Message = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Method = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Severity = table.Column<int>(type: "int", nullable: false),
                    User = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    WorkSpace = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WsmLogs", x => x.Id);
                });

            // Claims attached to roles. RoleId is NOT NULL and nvarchar(450), matching
            // AspNetRoles.Id, so a claim cannot exist without a role.
            migrationBuilder.CreateTable(
                name: "AspNetRoleClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ClaimType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ClaimValue = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RoleId = table.Column<string>(type: "nvarchar(450)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetRoleClaims", x => x.Id);
                    // Cascade delete: removing an AspNetRoles row deletes every claim whose RoleId
                    // points at it. Inserting a claim with a RoleId that no role has fails.
                    table.ForeignKey(
                        name: "FK_AspNetRoleClaims_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Claims attached to users. UserId is required and has the same nvarchar(450) type as
            // AspNetUsers.Id.
            migrationBuilder.CreateTable(
                name: "AspNetUserClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ClaimType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ClaimValue = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UserId = table.Column<string>(type: "nvarchar(450)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserClaims", x => x.Id);
                    // Cascade delete: removing a user removes the user's claims. A UserId with no
                    // matching user is rejected.
                    table.ForeignKey(
                        name: "FK_AspNetUserClaims_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // External login links with no identity column. The key is built from LoginProvider
            // and ProviderKey, both nvarchar(450).
            migrationBuilder.CreateTable(
                name: "AspNetUserLogins",
                columns: table => new
                {
                    LoginProvider = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ProviderKey = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ProviderDisplayName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UserId = table.Column<string>(type: "nvarchar(450)", nullable: false)
                },
                constraints: table =>
                {
                    // Composite key: one LoginProvider and ProviderKey pair can belong to only one
                    // user, so linking the same external login to a second user fails with a
                    // duplicate-key error.
                    table.PrimaryKey("PK_AspNetUserLogins", x => new { x.LoginProvider, x.ProviderKey });
                    // Deleting a user deletes the user's external login links.
                    table.ForeignKey(
                        name: "FK_AspNetUserLogins_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join table between users and roles, with no columns besides the two ids.
            migrationBuilder.CreateTable(
                name: "AspNetUserRoles",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    RoleId = table.Column<string>(type: "nvarchar(450)", nullable: false)
                },
                constraints: table =>
                {
                    // Composite key on (UserId, RoleId), so the same role cannot be given to a
                    // user twice. UserId leads, so lookups by role use the separate RoleId index
                    // created below.
                    table.PrimaryKey("PK_AspNetUserRoles", x => new { x.UserId, x.RoleId });
                    // Deleting a role removes every assignment of it.
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a user removes the user's role assignments. With both foreign keys
                    // cascading, a row disappears when either side is deleted.
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AspNetUserTokens",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    LoginProvider = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    Value = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Composite key (UserId, LoginProvider, Name): each user holds at most one
                    // token per provider and name, so a new value for the same triple must update
                    // the row, not insert another. UserId leads this key, so no separate UserId
                    // index is created for this table.
                    table.PrimaryKey("PK_AspNetUserTokens", x => new { x.UserId, x.LoginProvider, x.Name });
                    // Deleting a user deletes the user's tokens.
                    table.ForeignKey(
                        name: "FK_AspNetUserTokens_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Tag name and value pairs attached to an AutoProvision profile through the required
            // ProfileId. TagName and TagValue are capped at 50 characters.
            migrationBuilder.CreateTable(
                name: "AutoProvisionTags",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ProfileId = table.Column<int>(type: "int", nullable: false),
                    TagName = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    TagValue = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AutoProvisionTags", x => x.Id);
                    // Cascade: deleting a profile deletes its tags, and a ProfileId that matches
                    // no AutoProvision.Id is rejected.
                    table.ForeignKey(
                        name: "FK_AutoProvisionTags_AutoProvision_ProfileId",
                        column: x => x.ProfileId,
                        principalTable: "AutoProvision",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Tag name and value pairs for workspaces. DirectoryWorkspaceId is required and points
            // at the key column of DirectoryWorkspaces, which is not named Id.
            migrationBuilder.CreateTable(
                name: "Tags",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    DirectoryWorkspaceId = table.Column<int>(type: "int", nullable: false),
                    TagName = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    TagValue = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tags", x => x.Id);
                    // The principal column is DirectoryWorkspaceId. Deleting a workspace row
                    // deletes its tags.
                    table.ForeignKey(
                        name: "FK_Tags_DirectoryWorkspaces_DirectoryWorkspaceId",
                        column: x => x.DirectoryWorkspaceId,
                        principalTable: "DirectoryWorkspaces",
                        principalColumn: "DirectoryWorkspaceId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Tag pairs for tasks. TaskId is required and references PortalTasks.Id.
            migrationBuilder.CreateTable(
                name: "TaskTags",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    TaskId = table.Column<int>(type: "int", nullable: false),
                    TagName = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    TagValue = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskTags", x => x.Id);
                    // Deleting a task deletes its tags, and a TaskId with no matching task is
                    // rejected.
                    table.ForeignKey(
                        name: "FK_TaskTags_PortalTasks_TaskId",
                        column: x => x.TaskId,
                        principalTable: "PortalTasks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Allowed values for a tag name. TagNameId is required, and Value is capped at 50
            // characters with no uniqueness, so the same value may be listed twice under one name.
            migrationBuilder.CreateTable(
                name: "TagValues",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    TagNameId = table.Column<int>(type: "int", nullable: false),
                    Value = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TagValues", x => x.Id);
                    // Deleting a TagNames row deletes all of its values.
                    table.ForeignKey(
                        name: "FK_TagValues_TagNames_TagNameId",
                        column: x => x.TagNameId,
                        principalTable: "TagNames",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Name and value settings per tenant. TenantId is nvarchar(450) and nullable here,
            // unlike the nvarchar(max) TenantId columns elsewhere, because a foreign key and an
            // index need a bounded column. A row with a null TenantId skips the foreign key check.
            migrationBuilder.CreateTable(
                name: "TenantConfigOption",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    TenantId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    ConfigName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ConfigOption = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TenantConfigOption", x => x.Id);
                    // No onDelete is given, so the constraint takes no action. Deleting a Tenants
                    // row that still has option rows fails until those rows are removed or their
                    // TenantId is cleared.
                    table.ForeignKey(
                        name: "FK_TenantConfigOption_Tenants_TenantId",
                        column: x => x.TenantId,
                        principalTable: "Tenants",
                        principalColumn: "Id");
                });

            // Links AspNetUsers (string UserId) to PortalRoles (int RoleId); both are required.
            // There is no unique key on the pair, so the same user and role can be stored more
            // than once. The two separate indexes below serve lookups from either side.
            migrationBuilder.CreateTable(
                name: "PortalUserRoles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RoleId = table.Column<int>(type: "int", nullable: false),
                    UserId = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    TenantId = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PortalUserRoles", x => x.Id);
                    // Deleting a user deletes the user's portal role links.
                    table.ForeignKey(
                        name: "FK_PortalUserRoles_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a PortalRoles row deletes every user link to it. A row therefore
                    // goes away when either its user or its role is deleted.
                    table.ForeignKey(
                        name: "FK_PortalUserRoles_PortalRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "PortalRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Composite index on Activities in the order ComputeTypeName, Username, ActivityTime.
            // It can seek on ComputeTypeName alone or with Username and then range over
            // ActivityTime. A filter on Username or ActivityTime without ComputeTypeName cannot
            // seek with it. It is not unique.
            migrationBuilder.CreateIndex(
                name: "IX_WorkSpId",
                table: "Activities",
                columns: new[] { "ComputeTypeName", "Username", "ActivityTime" });

            // Unique filtered index: two roles cannot share a NormalizedName, but any number of
            // roles may hold NULL there, because the filter leaves NULL rows out of the index.
            migrationBuilder.CreateIndex(
                name: "RoleNameIndex",
                table: "AspNetRoles",
                column: "NormalizedName",
                unique: true,
                filter: "[NormalizedName] IS NOT NULL");

            // Not unique, so the database accepts several users with the same NormalizedEmail. Any
            // one-account-per-email rule has to be kept outside this schema.
            migrationBuilder.CreateIndex(
                name: "EmailIndex",
                table: "AspNetUsers",
                column: "NormalizedEmail");

            // Unique over non-null NormalizedUserName: a second user with the same normalized name
            // fails on insert. Users with NULL are not indexed and never collide.
            migrationBuilder.CreateIndex(
                name: "UserNameIndex",
                table: "AspNetUsers",
                column: "NormalizedUserName",
                unique: true,
                filter: "[NormalizedUserName] IS NOT NULL");

            // Explicitly nonclustered, so the clustered index stays on DirectoryWorkspaceId. It is
            // not unique, so several rows may carry the same WorkSpId and a lookup may return more
            // than one.
            migrationBuilder.CreateIndex(
                name: "IX_DirectoryWorkspaces_WorkSpId",
                table: "DirectoryWorkspaces",
                column: "WorkSpId")
                .Annotation("SqlServer:Clustered", false);

            // Nonclustered composite index led by WorkspaceID. It serves filters on WorkspaceID
            // alone or together with WorkSpaceDirectoryId, but not on WorkSpaceDirectoryId alone.
            migrationBuilder.CreateIndex(
                name: "IX_DorlafenHours_WorkspaceID_WorkSpaceDirectoryId",
                table: "DorlafenHours",
                columns: new[] { "WorkspaceID", "WorkSpaceDirectoryId" })
                .Annotation("SqlServer:Clustered", false);

            // Same shape as the index above, on Hours: WorkspaceID first, then
            // WorkSpaceDirectoryId, nonclustered and not unique.
            migrationBuilder.CreateIndex(
                name: "IX_Hours_WorkspaceID_WorkSpaceDirectoryId",
                table: "Hours",
                columns: new[] { "WorkspaceID", "WorkSpaceDirectoryId" })
                .Annotation("SqlServer:Clustered", false);

            // Serves Stats queries that match ComputeTypeName and take a range of Updatetime.
            // ComputeTypeName has to be the leading equality for the index to seek.
            migrationBuilder.CreateIndex(
                name: "IX_StatsFetch",
                table: "Stats",
                columns: new[] { "ComputeTypeName", "Updatetime" });

            // Indexes the foreign key column, so finding a role's claims, and the cascade from
            // AspNetRoles, do not have to scan the claims table.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetRoleClaims_RoleId",
                table: "AspNetRoleClaims",
                column: "RoleId");

            // Lets a user's claims, and the cascade from AspNetUsers, be found by UserId without a
            // scan.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserClaims_UserId",
                table: "AspNetUserClaims",
                column: "UserId");

            // The login table's key starts with LoginProvider, so this separate index is what
            // finds a user's logins by UserId.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserLogins_UserId",
                table: "AspNetUserLogins",
                column: "UserId");

            // The key (UserId, RoleId) already covers lookups by user; this index covers lookups
            // by RoleId, including the cascade when a role is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserRoles_RoleId",
                table: "AspNetUserRoles",
                column: "RoleId");

            // Finds a profile's tags by ProfileId and supports the cascade from AutoProvision.
            migrationBuilder.CreateIndex(
                name: "IX_AutoProvisionTags_ProfileId",
                table: "AutoProvisionTags",
                column: "ProfileId");

            // Finds a workspace's tags by DirectoryWorkspaceId and supports the cascade from
            // DirectoryWorkspaces.
            migrationBuilder.CreateIndex(
                name: "IX_Tags_DirectoryWorkspaceId",
                table: "Tags",
                column: "DirectoryWorkspaceId");

            // Finds a task's tags by TaskId and supports the cascade from PortalTasks.
            migrationBuilder.CreateIndex(
                name: "IX_TaskTags_TaskId",
                table: "TaskTags",
                column: "TaskId");

            // Finds the values of a tag name by TagNameId and supports the cascade from TagNames.
            migrationBuilder.CreateIndex(
                name: "IX_TagValues_TagNameId",
                table: "TagValues",
                column: "TagNameId");

            // Indexes the nullable nvarchar(450) TenantId. It speeds up finding a tenant's options
            // and the check SQL Server runs for the no-action foreign key when a tenant is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_TenantConfigOption_TenantId",
                table: "TenantConfigOption",
                column: "TenantId");

            // Looks up portal user links by RoleId, including the cascade from PortalRoles.
            migrationBuilder.CreateIndex(
                name: "IX_PortalUserRoles_RoleId",
                table: "PortalUserRoles",
                column: "RoleId");

            // Looks up portal user links by UserId, including the cascade from AspNetUsers.
            migrationBuilder.CreateIndex(
                name: "IX_PortalUserRoles_UserId",
                table: "PortalUserRoles",
                column: "UserId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also removes its indexes, primary key and the foreign keys it owns,
            // so Down needs no separate DropIndex or DropForeignKey steps. Every row in each table
            // is lost.
            migrationBuilder.DropTable(
                name: "Activities");

            migrationBuilder.DropTable(
                name: "AppGroupUsers");

            migrationBuilder.DropTable(
                name: "AppStreamApps");

            // Dependents go before their principals. The five AspNet claim, login, role-link and
            // token tables are dropped here, before AspNetRoles and AspNetUsers further down,
            // because SQL Server refuses to drop a table that a foreign key still references.
            migrationBuilder.DropTable(
                name: "AspNetRoleClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserLogins");

            migrationBuilder.DropTable(
                name: "AspNetUserRoles");

            migrationBuilder.DropTable(
                name: "AspNetUserTokens");

            // Dropped before AutoProvision, whose Id its ProfileId references.
            migrationBuilder.DropTable(
                name: "AutoProvisionTags");

            // Tables with no foreign keys in either direction can be dropped in any order.
            migrationBuilder.DropTable(
                name: "AvailableApps");

            migrationBuilder.DropTable(
                name: "AWSAccounts");

            migrationBuilder.DropTable(
                name: "BundleFilters");

            migrationBuilder.DropTable(
                name: "Bundles");

            migrationBuilder.DropTable(
                name: "ComputeAlerts");

            migrationBuilder.DropTable(
                name: "CustomPasswords");

            migrationBuilder.DropTable(
                name: "CustomSettings");

            migrationBuilder.DropTable(
                name: "Directories");

            migrationBuilder.DropTable(
                name: "DirectoryAccounts");

            migrationBuilder.DropTable(
                name: "EmailTemplates");

            migrationBuilder.DropTable(
                name: "EventLogs");

            migrationBuilder.DropTable(
                name: "Fleets");

            migrationBuilder.DropTable(
                name: "FleetUsage");

            migrationBuilder.DropTable(
                name: "Hours");

            migrationBuilder.DropTable(
                name: "Images");

            migrationBuilder.DropTable(
                name: "DorlafenHours");

            migrationBuilder.DropTable(
                name: "PortalConfiguration");

            // Dropped before AspNetUsers and PortalRoles, the two tables it references.
            migrationBuilder.DropTable(
                name: "PortalUserRoles");

            migrationBuilder.DropTable(
                name: "RateExceededLogs");

            migrationBuilder.DropTable(
                name: "RebootLogs");

            migrationBuilder.DropTable(
                name: "RebootRequestAudits");

            migrationBuilder.DropTable(
                name: "Regions");

            migrationBuilder.DropTable(
                name: "Sessions");

            migrationBuilder.DropTable(
                name: "Stats");

            // Dropped before DirectoryWorkspaces, whose key it references.
            migrationBuilder.DropTable(
                name: "Tags");

            // Dropped before TagNames.
            migrationBuilder.DropTable(
                name: "TagValues");

            // Dropped before PortalTasks.
            migrationBuilder.DropTable(
                name: "TaskTags");

            // Dropped before Tenants, since its foreign key would otherwise block that drop.
            migrationBuilder.DropTable(
                name: "TenantConfigOption");

            migrationBuilder.DropTable(
                name: "UserTileConfigurations");

            migrationBuilder.DropTable(
                name: "WorkspaceCharges");

            migrationBuilder.DropTable(
                name: "WorkspaceProvisionLogs");

            migrationBuilder.DropTable(
                name: "WsmLogs");

            // Only principal tables remain from here. All of their referencing tables are already
            // gone, and none of them references another, so their order among themselves does not
            // matter.
            migrationBuilder.DropTable(
                name: "AspNetRoles");

            migrationBuilder.DropTable(
                name: "AutoProvision");

            migrationBuilder.DropTable(
                name: "AspNetUsers");

            migrationBuilder.DropTable(
                name: "PortalRoles");

            migrationBuilder.DropTable(
                name: "DirectoryWorkspaces");

            migrationBuilder.DropTable(
                name: "TagNames");

            migrationBuilder.DropTable(
                name: "PortalTasks");

            // Tenants goes last; its only dependent, TenantConfigOption, was dropped above.
            migrationBuilder.DropTable(
                name: "Tenants");
        }
    }
}
