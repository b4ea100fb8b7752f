/*
 * Defines an Entity Framework Core migration for SQL Server. Its Up creates five standalone tables
 * (Bundles, Directories, Images, PortalConfiguration and RateExceededLogs), and its Down drops the
 * same five. The migrations runner calls Up when this step is applied and Down when it is rolled
 * back. Each call records its operations on the MigrationBuilder it is given instead of running
 * SQL directly. No table declares a foreign key, so neither method depends on the order of its
 * calls. Nullable annotations are disabled, so the compiler raises no nullable warnings for this
 * file.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WSM.Data.Migrations
{
	/// <inheritdoc />
	public partial class awsandeventlog : Migration
	{
		/// <inheritdoc />
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			// The inverse of Down: the five tables, shaped as InitialCreate makes them.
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
					// Id is an identity with seed 1 and increment 1, so the first inserted row
					// gets Id 1 and the next gets 2. Inserts must leave Id to the database,
					// because SQL Server rejects an explicit identity value unless IDENTITY_INSERT
					// is on. Column lengths are enforced by the server: a 21-character AccountId
					// exceeds nvarchar(20), and the insert fails rather than being trimmed.
					table.PrimaryKey("PK_Bundles", x => x.Id);
				});

			// Remove and ReplicateToStandBy are non-null bit columns with no default value given
			// here, so every insert must supply them. The free-IP counts for both subnets and the
			// WorkSpaces count are nullable ints, so an unknown count reads back as NULL, not 0.
			// StandByDirectoryId allows only 25 characters, half the 50 allowed for DirectoryId.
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
					// TenantId is nvarchar(max) here, as in every table of this migration. SQL
					// Server will not accept such a column as an index key, so a later migration
					// that indexes or keys on it must first give it a fixed length.
					table.PrimaryKey("PK_Directories", x => x.Id);
				});

			// Name is the only required text column in Images, so an insert with a null Name is
			// rejected by the database. Updates is nvarchar(max) and has no length cap. Region is
			// limited to 30 characters, and most other text columns here to 256.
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
					// Images has no column tied to Bundles, even though Bundles carries an
					// ImageId. Any link between the two tables is by matching values only, and the
					// database keeps no constraint between them.
					table.PrimaryKey("PK_Images", x => x.Id);
				});

			// The key is a uniqueidentifier with no identity and no default value, so the database
			// generates nothing and each insert must carry its own Guid. ADPwd, ADUser, FQDN,
			// NetBiosName and Region are the only required text columns. Every bool column and the
			// three datetime2 columns CreatedTime, ExpiryTime and UpdateTime are non-null. Among
			// the int columns, only APFrequency, APIJitter, APIRetry, ASTimeout and LicenseCount
			// are non-null; the rest, such as SMTPPort or RetentionDays, read back as NULL when
			// unset.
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
					// Because the key is a Guid and not an identity, nothing in this schema limits
					// PortalConfiguration to a single row. Any one-row rule has to be kept by the
					// code that writes to it.
					table.PrimaryKey("PK_PortalConfiguration", x => x.Id);
				});

			// Accountid and Regionid are unbounded nvarchar(max) here, unlike the 20-character
			// account columns of Bundles and Directories. A value that would be rejected there is
			// accepted here, so values copied between these tables can behave differently.
			// DynamicJitter and Exceeded are required, and TimeStamp is a non-null datetime2 with
			// no default, so each insert must set all three.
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
					// No index is created beyond the primary key. A query that filters by
					// TimeStamp or by account has to read through the clustered key, and the
					// nvarchar(max) columns could not serve as index keys without first being
					// given a length.
					table.PrimaryKey("PK_RateExceededLogs", x => x.Id);
				});
		}

		/// <inheritdoc />
		protected override void Down(MigrationBuilder migrationBuilder)
		{
			// Dropping a table also discards its rows. Rolling this step back therefore loses all
			// data held in these five tables, and running Up again recreates them empty.
			migrationBuilder.DropTable(
				name: "Bundles");

			// The drops can run in any order because no table references another. If a foreign key
			// is later added between any two of them, the referencing table has to be dropped
			// before the one it points to.
			migrationBuilder.DropTable(
				name: "Directories");

			// Each DropTable emits a plain drop with no existence check, so it fails if its table
			// is absent. Down only completes on a database where the tables created by Up are
			// present.
			migrationBuilder.DropTable(
				name: "Images");

			// Dropping PortalConfiguration also removes its PK_PortalConfiguration constraint. Up
			// can then recreate the constraint under the same name without a clash.
			migrationBuilder.DropTable(
				name: "PortalConfiguration");

			// After this last drop the database holds none of the five tables, which is the state
			// Up needs before it can create them again without a name conflict.
			migrationBuilder.DropTable(
				name: "RateExceededLogs");
		}
	}
}
#pragma warning restore CA1814, CS8981 // Prefer jagged arrays over multidimensional
