/*
 * Defines, through EF Core's ModelBuilder, the complete SQL Server schema expected once this
 * migration is applied: each entity's columns with their SQL types, lengths and nullability, its
 * key, indexes and table, and the foreign keys between entities. BuildTargetModel fills one
 * ModelBuilder in a set order: model annotations and the identity default first, then one Entity
 * block per type for scalar properties, keys, indexes and tables, then blocks that reopen the same
 * names to add relationships, and finally collection navigations on principal types. Entities are
 * addressed by string names rather than CLR types. Nothing here reads or writes rows.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Models.Migrations;

using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

/// <inheritdoc />
public partial class addedsavingstohours : Migration
{

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        #pragma warning disable 612, 618
        modelBuilder
            .HasAnnotation("ProductVersion", "9.0.4")
            .HasAnnotation("Relational:MaxIdentifierLength", 128);

        // Model-wide convention: integer keys become SQL Server IDENTITY columns seeded at 1 and
        // stepping by 1, so the database rather than the application numbers new rows. The Guid
        // and string keys declared further down are not IDENTITY columns and are not covered by
        // this call.
        SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

        // Each row holds one ASP.NET Core Data Protection key, with the key's XML in Xml and a
        // label in FriendlyName. ToTable is given no schema argument here, so the table is created
        // in the database's default schema, the same place the Identity tables end up with their
        // explicit null schema.
        modelBuilder.Entity("Microsoft.AspNetCore.DataProtection.EntityFrameworkCore.DataProtectionKey", builder =>
        {
            // The key pattern most entities below repeat: ValueGeneratedOnAdd tells EF Core to
            // leave the column out of the INSERT and copy the database-assigned number back into
            // the property once SaveChanges completes, so the first row saved receives 1, the next
            // 2, and so on.
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            // Marks this Id as IDENTITY explicitly, matching the model-wide default. SQL Server
            // refuses an UPDATE that changes an identity column and refuses an INSERT that
            // supplies one unless IDENTITY_INSERT is switched on, so an Id never changes once
            // written. The same call recurs for every integer key in this model.
            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            // A string property with nvarchar(max) and no IsRequired becomes a nullable column
            // with no length limit. Such a column cannot be an index key column in SQL Server, and
            // every index declared in this model uses a bounded column instead.
            builder.Property<string>("FriendlyName")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Xml")
                .HasColumnType("nvarchar(max)");

            // Primary key on Id. SQL Server makes a primary key the table's clustered index unless
            // told otherwise, so rows are physically ordered by Id.
            builder.HasKey("Id");

            builder.ToTable("DataProtectionKeys");
        });

        // Claims attached to a role. The Guid type argument makes RoleId a uniqueidentifier so it
        // can reference WsmRole.Id, which is also a Guid; the foreign key itself is added near the
        // end of the method, where deleting a role cascades to its claims.
        modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityRoleClaim<System.Guid>", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("ClaimType")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("ClaimValue")
                .HasColumnType("nvarchar(max)");

            // RoleId is a non-nullable value type, so the column is NOT NULL and every claim row
            // must name a role.
            builder.Property<Guid>("RoleId")
                .HasColumnType("uniqueidentifier");

            builder.HasKey("Id");

            // EF Core indexes each foreign-key column by convention; this index lets lookups of
            // one role's claims, and the cascade delete, avoid scanning the whole table.
            builder.HasIndex("RoleId");

            // Passing a null schema selects the ToTable(name, schema) overload and leaves the
            // table in the default schema; AspNetRoleClaims is the table name ASP.NET Core
            // Identity uses for role claims.
            builder.ToTable("AspNetRoleClaims", (string)null);
        });

        // Claims attached to a user. UserId is a Guid matching WsmUser.Id, and the relationship
        // block near the end makes it a required, cascading foreign key, so a user's claims are
        // deleted together with the user.
        modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserClaim<System.Guid>", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("ClaimType")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("ClaimValue")
                .HasColumnType("nvarchar(max)");

            // NOT NULL uniqueidentifier: a claim row cannot exist without naming its user.
            builder.Property<Guid>("UserId")
                .HasColumnType("uniqueidentifier");

            builder.HasKey("Id");

            // Index backing the UserId foreign key, used when loading or cascade-deleting a user's
            // claims.
            builder.HasIndex("UserId");

            builder.ToTable("AspNetUserClaims", (string)null);
        });

        // External sign-in records. The key is the pair (LoginProvider, ProviderKey), so a given
        // provider key can belong to only one user row, while one user may hold several logins
        // from different providers.
        modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserLogin<System.Guid>", builder =>
        {
            // nvarchar(450) rather than max lets the column take part in the primary key: 450
            // characters at 2 bytes each is 900 bytes, SQL Server's size limit for a clustered
            // index key. With two such columns in one key, SQL Server accepts the key definition
            // but refuses any insert whose two values together exceed that size.
            builder.Property<string>("LoginProvider")
                .HasColumnType("nvarchar(450)");

            builder.Property<string>("ProviderKey")
                .HasColumnType("nvarchar(450)");

            builder.Property<string>("ProviderDisplayName")
                .HasColumnType("nvarchar(max)");

            builder.Property<Guid>("UserId")
                .HasColumnType("uniqueidentifier");

            // Composite primary key with LoginProvider as the leading column; a lookup by provider
            // and key seeks directly, and a second row with the same pair is refused as a
            // duplicate key.
            builder.HasKey("LoginProvider", "ProviderKey");

            // The primary key does not start with UserId, so this separate index serves the
            // foreign key to WsmUser and queries listing a user's logins.
            builder.HasIndex("UserId");

            builder.ToTable("AspNetUserLogins", (string)null);
        });

        // Join table between users and roles. The composite key (UserId, RoleId) stops the same
        // role from being assigned to one user twice; each side has a required, cascading foreign
        // key, added near the end.
        modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserRole<System.Guid>", builder =>
        {
            builder.Property<Guid>("UserId")
                .HasColumnType("uniqueidentifier");

            builder.Property<Guid>("RoleId")
                .HasColumnType("uniqueidentifier");

            builder.HasKey("UserId", "RoleId");

            // Only RoleId gets its own index: UserId already leads the primary key, so that key
            // serves lookups by user and EF Core adds no second index for it.
            builder.HasIndex("RoleId");

            builder.ToTable("AspNetUserRoles", (string)null);
        });

        // Named token values per user and login provider. The three-part key allows exactly one
        // Value for each (UserId, LoginProvider, Name) combination.
        modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserToken<System.Guid>", builder =>
        {
            builder.Property<Guid>("UserId")
                .HasColumnType("uniqueidentifier");

            builder.Property<string>("LoginProvider")
                .HasColumnType("nvarchar(450)");

            builder.Property<string>("Name")
                .HasColumnType("nvarchar(450)");

            builder.Property<string>("Value")
                .HasColumnType("nvarchar(max)");

            // No HasIndex("UserId") follows because UserId is the leading column of this key and
            // already serves the foreign key and lookups by user.
            builder.HasKey("UserId", "LoginProvider", "Name");

            builder.ToTable("AspNetUserTokens", (string)null);
        });

        // Per-account settings row mapped to AWSAccounts. No foreign key points to or from this
        // entity in the model; other tables carry account identifiers as plain strings, which the
        // database does not check against this table.
        modelBuilder.Entity("Models.AWSAccount", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            // A non-nullable bool maps to a NOT NULL bit; a row saved without setting the flag
            // stores false (0).
            builder.Property<bool>("ADIntegrated")
                .HasColumnType("bit");

            // The 50-character limit is enforced by the column, not by EF Core before sending:
            // saving a 51-character Account makes SQL Server raise a truncation error, and
            // SaveChanges throws DbUpdateException.
            builder.Property<string>("Account")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("AccountId")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("AliasName")
                .HasColumnType("nvarchar(max)");

            builder.Property<bool>("AppStream")
                .HasColumnType("bit");

            builder.Property<string>("AppStreamBucket")
                .HasColumnType("nvarchar(max)");

            // AppStreamGrpContext and AppStreamSettings share the 350-character cap that
            // PortalConfiguration also uses for properties of the same names, so a value that fits
            // one table fits the other.
            builder.Property<string>("AppStreamGrpContext")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("AppStreamSettings")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("CostBucket")
                .HasColumnType("nvarchar(max)");

            builder.Property<bool>("CostOptimizer")
                .HasColumnType("bit");

            builder.Property<string>("DefaultRegion")
                .HasColumnType("nvarchar(max)");

            builder.Property<bool>("DryRun")
                .HasColumnType("bit");

            // LogGroup, Password and RoleToAssum are capped at 300 characters; PortalConfiguration
            // caps its LogGroup at the same length.
            builder.Property<string>("LogGroup")
                .HasMaxLength(300)
                .HasColumnType("nvarchar(300)");

            builder.Property<bool>("MasterAccount")
                .HasColumnType("bit");

            builder.Property<string>("Password")
                .HasMaxLength(300)
                .HasColumnType("nvarchar(300)");

            builder.Property<string>("RoleToAssum")
                .HasMaxLength(300)
                .HasColumnType("nvarchar(300)");

            // TenantId here is nvarchar(max) with no index or foreign key, the pattern most
            // entities follow; only TenantConfigOption narrows its TenantId so it can reference
            // Tenant.
            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.Property<bool>("WorkSpaces")
                .HasColumnType("bit");

            builder.HasKey("Id");

            builder.ToTable("AWSAccounts");
        });


        // Links one WsmUser, one WsmRole and one ActiveDirectoryGroup, stored in table
        // AdAssignRoles. All three foreign keys are made required and cascading near the end of
        // the method, so deleting the user, the role or the group removes the matching rows here
        // as well.
        modelBuilder.Entity("Models.ActiveDirectoryAssignedRole", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            // int to match the identity Id of ActiveDirectoryGroup that it references.
            builder.Property<int>("ActiveDirectoryGroupId")
                .HasColumnType("int");

            // datetime2 covers the whole DateTime range, so even DateTime.MinValue stores without
            // error. The column keeps no offset or time zone; values read back with
            // DateTimeKind.Unspecified whatever Kind they were saved with.
            builder.Property<DateTime>("DateAssigned")
                .HasColumnType("datetime2");

            builder.Property<Guid>("UserId")
                .HasColumnType("uniqueidentifier");

            // Guid to match WsmRole.Id, the key of the role this row assigns.
            builder.Property<Guid>("WsmRoleId")
                .HasColumnType("uniqueidentifier");

            builder.HasKey("Id");

            // One index per foreign key. There is no unique index over the three columns together,
            // so the schema allows the same user, role and group combination to be stored more
            // than once.
            builder.HasIndex("ActiveDirectoryGroupId");

            builder.HasIndex("UserId");

            builder.HasIndex("WsmRoleId");

            builder.ToTable("AdAssignRoles");
        });

        // Active Directory group record in table AdGroups. It is the principal for both
        // assigned-role and group-role-mapping rows, and its RoleMappings collection navigation is
        // bound near the end of the method.
        modelBuilder.Entity("Models.ActiveDirectoryGroup", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("GroupName")
                .HasColumnType("nvarchar(max)");

            // ObjectGuid is NOT NULL but carries no unique index, so two group rows may hold the
            // same value as far as the database is concerned.
            builder.Property<Guid>("ObjectGuid")
                .HasColumnType("uniqueidentifier");

            builder.HasKey("Id");

            builder.ToTable("AdGroups");
        });

        // Maps groups to roles in table AdGroupRoleMappings. Both foreign keys are required and
        // cascading, and the group side exposes these rows through its RoleMappings collection.
        modelBuilder.Entity("Models.ActiveDirectoryGroupRoleMapping", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<int>("ActiveDirectoryGroupId")
                .HasColumnType("int");

            builder.Property<Guid>("WsmRoleId")
                .HasColumnType("uniqueidentifier");

            builder.HasKey("Id");

            // Separate indexes on each foreign key rather than one index on the pair; the pair is
            // not unique, so duplicate group-role mappings are not blocked by the schema.
            builder.HasIndex("ActiveDirectoryGroupId");

            builder.HasIndex("WsmRoleId");

            builder.ToTable("AdGroupRoleMappings");
        });

        // Group membership stored by name alone: GroupName and UserName are nullable 250-character
        // strings with no foreign key into any other table.
        modelBuilder.Entity("Models.AppGroupUser", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("GroupName")
                .HasMaxLength(250)
                .HasColumnType("nvarchar(250)");

            builder.Property<string>("UserName")
                .HasMaxLength(250)
                .HasColumnType("nvarchar(250)");

            builder.HasKey("Id");

            builder.ToTable("AppGroupUsers");
        });

        // Uses lower-case and underscored property names (id, application_name, user_session_id);
        // with no HasColumnName override, the columns carry these names exactly as written.
        modelBuilder.Entity("Models.AppStreamApp", builder =>
        {
            builder.Property<int>("id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("id"));

            builder.Property<string>("application_name")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("user_session_id")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.HasKey("id");

            builder.ToTable("AppStreamApps");
        });

        // Provisioning profile stored in the singular-named table AutoProvision. AutoProvisionTag
        // rows point here through ProfileId and are deleted together with their profile.
        modelBuilder.Entity("Models.AutoProvision", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("AccountId")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // int? columns are nullable, so an unset day count stays NULL and remains distinct
            // from 0 days.
            builder.Property<int?>("AutoDeleteDays")
                .HasColumnType("int");

            builder.Property<int?>("AutoDeleteSafetyDays")
                .HasColumnType("int");

            builder.Property<string>("BundleId")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("DirectoryId")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // EncryptRoot and EncryptUser are NOT NULL bits, false unless set.
            builder.Property<bool>("EncryptRoot")
                .HasColumnType("bit");

            builder.Property<bool>("EncryptUser")
                .HasColumnType("bit");

            builder.Property<string>("GroupName")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("Mode")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Region")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            // UpdateTime is a non-nullable DateTime, so a row saved without setting it stores
            // DateTime.MinValue rather than NULL.
            builder.Property<DateTime>("UpdateTime")
                .HasColumnType("datetime2");

            builder.Property<bool>("UseEntra")
                .HasColumnType("bit");

            builder.HasKey("Id");

            builder.ToTable("AutoProvision");
        });

        // Name and value tag attached to a provisioning profile, stored in AutoProvisionTags.
        modelBuilder.Entity("Models.AutoProvisionTag", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            // ProfileId becomes a required, cascading foreign key to AutoProvision near the end of
            // the method, where its navigation is named APProfile.
            builder.Property<int>("ProfileId")
                .HasColumnType("int");

            // Tag names and values are capped at 50 characters, the same caps PortalTag and
            // TaskTag use, so a tag copied between these tables always fits.
            builder.Property<string>("TagName")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("TagValue")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.HasKey("Id");

            // Index backing the ProfileId foreign key, used to load a profile's tags and to
            // cascade deletes.
            builder.HasIndex("ProfileId");

            builder.ToTable("AutoProvisionTags");
        });

        // Application catalogue row. No foreign keys; AppGroup, AppName, GroupName and Type are
        // capped at 100 characters, while the icon, launch, source, licence and upgrade fields are
        // unbounded nvarchar(max).
        modelBuilder.Entity("Models.AvailableApp", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("AppGroup")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            // The icon is held as text in an unbounded column, so its whole content travels with
            // every query that loads the entity.
            builder.Property<string>("AppIconB64")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("AppName")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            builder.Property<bool>("CloudplayerApp")
                .HasColumnType("bit");

            builder.Property<bool>("DynamicApp")
                .HasColumnType("bit");

            // ExpirationPeriod, LicenseCount and UseCount are int?, so a missing figure reads back
            // as null rather than 0.
            builder.Property<int?>("ExpirationPeriod")
                .HasColumnType("int");

            builder.Property<string>("GroupName")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            builder.Property<string>("LaunchCmd")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("LaunchPath")
                .HasColumnType("nvarchar(max)");

            builder.Property<int?>("LicenseCount")
                .HasColumnType("int");

            builder.Property<string>("LicenseGuid")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("SourceFile")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Type")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            builder.Property<string>("UpgradeLicenseGuid")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("UpgradeType")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("UpgradeUrl")
                .HasColumnType("nvarchar(max)");

            builder.Property<int?>("UseCount")
                .HasColumnType("int");

            builder.Property<string>("Version")
                .HasColumnType("nvarchar(max)");

            builder.Property<bool>("WorkSpaceApp")
                .HasColumnType("bit");

            builder.HasKey("Id");

            builder.ToTable("AvailableApps");
        });

        // Bundle rows by account and region. AccountId is capped at 20 characters here and in
        // Directory, DirectoryWorkspace, Image and PortalTask, but at 25 or 50 in other tables, so
        // a longer account identifier can fit elsewhere yet be refused by this table.
        modelBuilder.Entity("Models.Bundle", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("AccountId")
                .HasMaxLength(20)
                .HasColumnType("nvarchar(20)");

            builder.Property<string>("BundleId")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("ComputeType")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // Description is capped at 500 characters; longer text is refused by SQL Server.
            builder.Property<string>("Description")
                .HasMaxLength(500)
                .HasColumnType("nvarchar(500)");

            builder.Property<string>("ImageId")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // LastUpdated is nullable while UpdateTime further down is required; only UpdateTime
            // is guaranteed to hold a value.
            builder.Property<DateTime?>("LastUpdated")
                .HasColumnType("datetime2");

            builder.Property<string>("Name")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            // NumberInUse is int?, so an unknown count stays NULL rather than reading as zero
            // bundles in use.
            builder.Property<int?>("NumberInUse")
                .HasColumnType("int");

            builder.Property<string>("Owner")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("Region")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("RootStorage")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.Property<DateTime>("UpdateTime")
                .HasColumnType("datetime2");

            builder.Property<string>("UserStorage")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.HasKey("Id");

            builder.ToTable("Bundles");
        });

        // A row of 17 NOT NULL bit flags in BundleFilters; any flag not set when the row is saved
        // is stored as false.
        modelBuilder.Entity("Models.BundleFilter", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<bool>("Graphics")
                .HasColumnType("bit");

            builder.Property<bool>("GraphicsPro")
                .HasColumnType("bit");

            builder.Property<bool>("Linux")
                .HasColumnType("bit");

            builder.Property<bool>("Office2010")
                .HasColumnType("bit");

            builder.Property<bool>("Office2013")
                .HasColumnType("bit");

            builder.Property<bool>("Office2016")
                .HasColumnType("bit");

            builder.Property<bool>("Office2019")
                .HasColumnType("bit");

            builder.Property<bool>("PCoIP")
                .HasColumnType("bit");

            builder.Property<bool>("Performance")
                .HasColumnType("bit");

            builder.Property<bool>("Power")
                .HasColumnType("bit");

            builder.Property<bool>("PowerPro")
                .HasColumnType("bit");

            builder.Property<bool>("Standard")
                .HasColumnType("bit");

            builder.Property<bool>("Value")
                .HasColumnType("bit");

            builder.Property<bool>("WSP")
                .HasColumnType("bit");

            builder.Property<bool>("Windows10")
                .HasColumnType("bit");

            builder.Property<bool>("Windows19")
                .HasColumnType("bit");

            builder.Property<bool>("Windows7")
                .HasColumnType("bit");

            builder.HasKey("Id");

            builder.ToTable("BundleFilters");
        });

        // Counters keyed by a Guid rather than an identity int. With ValueGeneratedOnAdd on a Guid
        // key and no IDENTITY, EF Core creates the key value on the client before INSERT. The five
        // counters are NOT NULL ints.
        modelBuilder.Entity("Models.CloudWatchMetric", builder =>
        {
            builder.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uniqueidentifier");

            builder.Property<int>("Available")
                .HasColumnType("int");

            builder.Property<int>("Disconnect")
                .HasColumnType("int");

            builder.Property<int>("Stopped")
                .HasColumnType("int");

            builder.Property<int>("Unhealthy")
                .HasColumnType("int");

            builder.Property<int>("UserConnected")
                .HasColumnType("int");

            builder.HasKey("Id");

            builder.ToTable("CloudWatchMetrics");
        });

        // Alert rows tied to a workspace. WorkSpaceId is an int with no foreign key or index, so
        // the database does not check it against any other table, and WorkSpace duplicates the
        // name as a 100-character string.
        modelBuilder.Entity("Models.ComputeAlert", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<DateTime>("AlertTime")
                .HasColumnType("datetime2");

            // EventCount is a NOT NULL int, 0 unless set.
            builder.Property<int>("EventCount")
                .HasColumnType("int");

            builder.Property<string>("Username")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            builder.Property<string>("WorkSpace")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            builder.Property<int>("WorkSpaceId")
                .HasColumnType("int");

            builder.HasKey("Id");

            builder.ToTable("ComputeAlerts");
        });

        // Monthly cost roll-up identified by Year and Month ints. Nothing makes a (Year, Month)
        // pair unique, so the schema allows several summaries for the same month.
        modelBuilder.Entity("Models.CostSummary", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            // decimal(18,2) keeps 18 digits with 2 after the point, so values up to
            // 9,999,999,999,999,999.99 fit and a third decimal place is not kept: 10.456 cannot
            // come back as 10.456. ActualCost, OptimisedCost and Savings are nullable, keeping "no
            // figure" distinct from 0.00.
            builder.Property<decimal?>("ActualCost")
                .HasColumnType("decimal(18,2)");

            // The counting columns from here on are NOT NULL ints, so a summary saved without a
            // count stores 0.
            builder.Property<int>("AutoChanged")
                .HasColumnType("int");

            builder.Property<int>("AutoStopHours")
                .HasColumnType("int");

            builder.Property<int>("ChangePending")
                .HasColumnType("int");

            builder.Property<int>("Disabled")
                .HasColumnType("int");

            builder.Property<int>("Hourly")
                .HasColumnType("int");

            builder.Property<string>("Message")
                .HasColumnType("nvarchar(max)");

            builder.Property<int>("Month")
                .HasColumnType("int");

            builder.Property<int>("Monthly")
                .HasColumnType("int");

            builder.Property<int>("NotOptimised")
                .HasColumnType("int");

            builder.Property<bool>("Optimised")
                .HasColumnType("bit");

            builder.Property<decimal?>("OptimisedCost")
                .HasColumnType("decimal(18,2)");

            builder.Property<int>("Orphaned")
                .HasColumnType("int");

            builder.Property<decimal?>("Savings")
                .HasColumnType("decimal(18,2)");

            builder.Property<int>("TotalHours")
                .HasColumnType("int");

            builder.Property<int>("Unused")
                .HasColumnType("int");

            builder.Property<int>("WorkSpaces")
                .HasColumnType("int");

            builder.Property<int>("Year")
                .HasColumnType("int");

            builder.HasKey("Id");

            builder.ToTable("CostSummaries");
        });

        // Text and settings for a password page. Each row carries a TenantId with no index or
        // constraint, so several rows may share one tenant value. Every text field is nullable and
        // unbounded; PasswordLength is the only numeric field and is nullable.
        modelBuilder.Entity("Models.CustomPassword", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("ButtonText")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("ConfirmPassword")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("CurrentPassword")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Domain")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("EmailText")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("InstructionText")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("LowerCase")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("NewPassword")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Number")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("PageTital")
                .HasColumnType("nvarchar(max)");

            // PasswordLength is int?, so an unset length stays NULL rather than 0.
            builder.Property<int?>("PasswordLength")
                .HasColumnType("int");

            builder.Property<string>("PasswordLengthText")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("PasswordText")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("SpecialChar")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Subject")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("UpperCase")
                .HasColumnType("nvarchar(max)");

            builder.HasKey("Id");

            builder.ToTable("CustomPasswords");
        });

        // Settings row with a TenantId that no constraint links to Tenants. Most members are NOT
        // NULL bit flags; EventsToDisplay, LogLevel and VolumeAvailabilityThreshold are int? and
        // may be NULL, while PasswordExpiryDays and UpdateFrequency are NOT NULL and store 0 when
        // left unset.
        modelBuilder.Entity("Models.CustomSettings", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("AlternateEmailAdAttribute")
                .HasColumnType("nvarchar(max)");

            builder.Property<bool>("AutoDeleteSimulate")
                .HasColumnType("bit");

            builder.Property<bool>("CustomKMSKey")
                .HasColumnType("bit");

            builder.Property<bool>("DisableEncryptByDefault")
                .HasColumnType("bit");

            builder.Property<bool>("DisplayRealName")
                .HasColumnType("bit");

            builder.Property<bool>("DisplayUsername")
                .HasColumnType("bit");

            // Endpoint and secret values are nullable, unbounded strings; the schema applies no
            // length or format rule to them.
            builder.Property<string>("EIMEndPoint")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("EIMSecret")
                .HasColumnType("nvarchar(max)");

            builder.Property<bool>("EnableLitigationHold")
                .HasColumnType("bit");

            builder.Property<bool>("EnableLitigationHoldDailyCheck")
                .HasColumnType("bit");

            builder.Property<int?>("EventsToDisplay")
                .HasColumnType("int");

            builder.Property<bool>("GetAlterateEmailFromAD")
                .HasColumnType("bit");

            builder.Property<string>("LitigationHoldSecret")
                .HasColumnType("nvarchar(max)");

            builder.Property<int?>("LogLevel")
                .HasColumnType("int");

            builder.Property<bool>("MMR")
                .HasColumnType("bit");

            builder.Property<bool>("NonWorkSpacePasswordReminder")
                .HasColumnType("bit");

            // NOT NULL int, so a settings row saved without this value stores 0.
            builder.Property<int>("PasswordExpiryDays")
                .HasColumnType("int");

            builder.Property<bool>("PasswordExpirySimulate")
                .HasColumnType("bit");

            builder.Property<bool>("ShowAuditLog")
                .HasColumnType("bit");

            builder.Property<string>("SlackEndPoint")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("TeamsEndPoint")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.Property<bool>("TerminateStandby")
                .HasColumnType("bit");

            builder.Property<int>("UpdateFrequency")
                .HasColumnType("int");

            builder.Property<int?>("VolumeAvailabilityThreshold")
                .HasColumnType("int");

            builder.Property<bool>("WorkSpacePoolsSplitUnused")
                .HasColumnType("bit");

            builder.Property<bool>("WorkspaceWeb")
                .HasColumnType("bit");

            builder.Property<bool>("WorkspacesPools")
                .HasColumnType("bit");

            builder.HasKey("Id");

            builder.ToTable("CustomSettings");
        });

        // Directory records in table Directories. DirectoryId holds up to 50 characters with no
        // unique index, while StandByDirectoryId is narrower at 25, so an identifier of 26 to 50
        // characters fits the first column but is refused by the second.
        modelBuilder.Entity("Models.Directory", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("AccountId")
                .HasMaxLength(20)
                .HasColumnType("nvarchar(20)");

            builder.Property<string>("ConnectionAlias")
                .HasMaxLength(250)
                .HasColumnType("nvarchar(250)");

            builder.Property<string>("DirectoryAlias")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("DirectoryCode")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("DirectoryId")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("DirectoryName")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // DirectoryOU allows 350 characters, the widest string here.
            builder.Property<string>("DirectoryOU")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("DirectoryRegion")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("DirectoryType")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<bool>("Remove")
                .HasColumnType("bit");

            builder.Property<bool>("ReplicateToStandBy")
                .HasColumnType("bit");

            builder.Property<string>("StandByDirectoryId")
                .HasMaxLength(25)
                .HasColumnType("nvarchar(25)");

            builder.Property<string>("Subnet1")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // Subnet1FreeIp and Subnet2FreeIp are int?, so a missing count stays NULL and remains
            // distinct from zero free addresses.
            builder.Property<int?>("Subnet1FreeIp")
                .HasColumnType("int");

            builder.Property<string>("Subnet2")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<int?>("Subnet2FreeIp")
                .HasColumnType("int");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.Property<DateTime>("UpdateTime")
                .HasColumnType("datetime2");

            // WorkSpaces here is an int? count, whereas the same name is a bit flag in AWSAccount
            // and PortalConfiguration and a NOT NULL int in CostSummary.
            builder.Property<int?>("WorkSpaces")
                .HasColumnType("int");

            builder.HasKey("Id");

            builder.ToTable("Directories");
        });

        // Directory account row in DirectoryAccounts. Five strings are IsRequired (Account,
        // DirectoryId, Domain, NetBios and Password), so their columns are NOT NULL and saving any
        // of them as null fails in the database with DbUpdateException.
        modelBuilder.Entity("Models.DirectoryAccount", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<bool>("ADIntegrated")
                .HasColumnType("bit");

            // IsRequired turns the string column NOT NULL; together with HasMaxLength(50), a saved
            // Account must be present and at most 50 characters long.
            builder.Property<string>("Account")
                .IsRequired()
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("COBucket")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("DefaultOu")
                .HasMaxLength(250)
                .HasColumnType("nvarchar(250)");

            builder.Property<string>("DirectoryId")
                .IsRequired()
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("Domain")
                .IsRequired()
                .HasMaxLength(250)
                .HasColumnType("nvarchar(250)");

            builder.Property<bool>("DryRun")
                .HasColumnType("bit");

            builder.Property<bool>("Hide")
                .HasColumnType("bit");

            // KMSKey and COBucket allow up to 350 characters; DefaultOu allows 250.
            builder.Property<string>("KMSKey")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("NetBios")
                .IsRequired()
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("Password")
                .IsRequired()
                .HasColumnType("nvarchar(max)");

            // SyncCookie is a nullable unbounded string, the only such field here besides TenantId
            // and the required Password.
            builder.Property<string>("SyncCookie")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.HasKey("Id");

            builder.ToTable("DirectoryAccounts");
        });

        // Per-workspace record in DirectoryWorkspaces, keyed by DirectoryWorkspaceId rather than
        // Id. PortalTag rows reference that key and appear in the WorkspaceTags collection, and
        // deleting a workspace deletes its tags. The string WorkSpId is a separate identifier with
        // its own nonclustered index.
        modelBuilder.Entity("Models.DirectoryWorkspace", builder =>
        {
            builder.Property<int>("DirectoryWorkspaceId")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("DirectoryWorkspaceId"));

            // ADEnabled is bool?, a nullable bit that can hold true, false or NULL, unlike the NOT
            // NULL bool columns elsewhere in this entity.
            builder.Property<bool?>("ADEnabled")
                .HasColumnType("bit");

            // AM and AP are double? stored as SQL float, the same 8-byte binary format as double,
            // so values round-trip unchanged but decimal fractions such as 0.1 are held as
            // approximations.
            builder.Property<double?>("AM")
                .HasColumnType("float");

            builder.Property<double?>("AP")
                .HasColumnType("float");

            // AccessIp is capped at 20 characters, IpAddress at 50 and LoginIpAddress is
            // unbounded, so the same text can fit one of these columns and be refused by another.
            builder.Property<string>("AccessIp")
                .HasMaxLength(20)
                .HasColumnType("nvarchar(20)");

            builder.Property<string>("Account")
                .HasMaxLength(20)
                .HasColumnType("nvarchar(20)");

            builder.Property<int?>("AlertCount")
                .HasColumnType("int");

            builder.Property<string>("AlternateEmail")
                .HasMaxLength(250)
                .HasColumnType("nvarchar(250)");

            // ApProfileId is an int? with no foreign key, so the database does not check it
            // against AutoProvision.
            builder.Property<int?>("ApProfileId")
                .HasColumnType("int");

            builder.Property<DateTime?>("AutoChangeAlertTime")
                .HasColumnType("datetime2");

            builder.Property<bool>("AutoChangePending")
                .HasColumnType("bit");

            // AutoStopMinutes is a NOT NULL int, 0 unless set.
            builder.Property<int>("AutoStopMinutes")
                .HasColumnType("int");

            builder.Property<string>("BundleId")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("ChangeTypeTo")
                .HasMaxLength(250)
                .HasColumnType("nvarchar(250)");

            builder.Property<string>("ComputeTypeName")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("ComputerName")
                .HasMaxLength(250)
                .HasColumnType("nvarchar(250)");

            builder.Property<string>("ConnectionState")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // CreateDate, LastConnect and LastReboot are DateTime?, NULL until a value is known,
            // while Updatetime further down is required.
            builder.Property<DateTime?>("CreateDate")
                .HasColumnType("datetime2");

            builder.Property<string>("DirectoryId")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("Email")
                .HasMaxLength(250)
                .HasColumnType("nvarchar(250)");

            builder.Property<string>("ErrorMessage")
                .HasMaxLength(500)
                .HasColumnType("nvarchar(500)");

            builder.Property<string>("GivenName")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("IpAddress")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<DateTime?>("LastConnect")
                .HasColumnType("datetime2");

            builder.Property<DateTime?>("LastReboot")
                .HasColumnType("datetime2");

            builder.Property<bool>("LitigationHold")
                .HasColumnType("bit");

            builder.Property<string>("LoginIpAddress")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("OriginalType")
                .HasColumnType("nvarchar(max)");

            builder.Property<bool>("Orphaned")
                .HasColumnType("bit");

            builder.Property<string>("OsVersion")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("Protocol")
                .HasColumnType("nvarchar(max)");

            // TimeSpan? maps to SQL time, which holds only 00:00:00 up to just under 24:00:00; a
            // negative TimeSpan, or one of a day or more, cannot be stored and the save fails.
            builder.Property<TimeSpan?>("RebootTime")
                .HasColumnType("time");

            // Reboothour is an int? held alongside RebootTime; no constraint keeps the two
            // consistent.
            builder.Property<int?>("Reboothour")
                .HasColumnType("int");

            builder.Property<string>("RegCode")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("Region")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<int?>("RootVolume")
                .HasColumnType("int");

            builder.Property<string>("RunningMode")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // SecondaryWorkSpId is capped at 20 characters while WorkSpId allows 50.
            builder.Property<string>("SecondaryWorkSpId")
                .HasMaxLength(20)
                .HasColumnType("nvarchar(20)");

            builder.Property<bool>("SecondaryWorkSpace")
                .HasColumnType("bit");

            builder.Property<string>("State")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("Surname")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            // Updatetime, with a lower-case t, is NOT NULL; a row saved without it stores
            // DateTime.MinValue.
            builder.Property<DateTime>("Updatetime")
                .HasColumnType("datetime2");

            builder.Property<double?>("Uptime")
                .HasColumnType("float");

            builder.Property<int?>("UserVolume")
                .HasColumnType("int");

            builder.Property<string>("Username")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("WorkSpId")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.HasKey("DirectoryWorkspaceId");

            // Nonclustered, non-unique index on WorkSpId for lookups by that string identifier;
            // the clustered index stays on the primary key, and several rows may share one
            // WorkSpId.
            builder.HasIndex("WorkSpId")
                .IsClustered(false);

            builder.ToTable("DirectoryWorkspaces");
        });

        // Email and page wording per template in EmailTemplates. All text is nullable and
        // unbounded; DisableEmail is the only NOT NULL flag.
        modelBuilder.Entity("Models.EmailTemplate", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("ButtonText")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("ConfirmPassword")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("CurrentPassword")
                .HasColumnType("nvarchar(max)");

            builder.Property<bool>("DisableEmail")
                .HasColumnType("bit");

            builder.Property<string>("Email")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("NewPassword")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("PageTital")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Paragraph1")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Paragraph2")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Paragraph3")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Paragraph4")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("PasswordText")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Subject")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("TemplateName")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.HasKey("Id");

            builder.ToTable("EmailTemplates");
        });

        // Event records in EventLogs. EventType is stored as a NOT NULL int and EventDateTime as a
        // required datetime2; no index covers the date, so a query filtering by time reads the
        // whole table.
        modelBuilder.Entity("Models.EventLog", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<bool>("ActionRequired")
                .HasColumnType("bit");

            builder.Property<bool>("Archived")
                .HasColumnType("bit");

            // EventBy, Username and WorkSpace are capped at 100 characters and EventName at 200,
            // while Message is unbounded.
            builder.Property<string>("EventBy")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            builder.Property<DateTime>("EventDateTime")
                .HasColumnType("datetime2");

            builder.Property<string>("EventName")
                .HasMaxLength(200)
                .HasColumnType("nvarchar(200)");

            builder.Property<int>("EventType")
                .HasColumnType("int");

            builder.Property<string>("Message")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Username")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            builder.Property<string>("WorkSpace")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            builder.HasKey("Id");

            builder.ToTable("EventLogs");
        });

        // Fleet records in Fleets, with almost every string unbounded and nullable. Available,
        // Desired, InUse and Running are int?, whereas CreatedTime and UpdateTime are required.
        modelBuilder.Entity("Models.Fleet", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("AccountID")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Arn")
                .HasColumnType("nvarchar(max)");

            builder.Property<int?>("Available")
                .HasColumnType("int");

            builder.Property<DateTime>("CreatedTime")
                .HasColumnType("datetime2");

            builder.Property<string>("Description")
                .HasColumnType("nvarchar(max)");

            builder.Property<int?>("Desired")
                .HasColumnType("int");

            builder.Property<string>("DisplayName")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("FleetType")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("ImageName")
                .HasColumnType("nvarchar(max)");

            builder.Property<int?>("InUse")
                .HasColumnType("int");

            builder.Property<string>("InstanceType")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Name")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Region")
                .HasColumnType("nvarchar(max)");

            // Remove is a NOT NULL bit, false unless set.
            builder.Property<bool>("Remove")
                .HasColumnType("bit");

            builder.Property<int?>("Running")
                .HasColumnType("int");

            builder.Property<string>("Status")
                .HasColumnType("nvarchar(max)");

            builder.Property<DateTime>("UpdateTime")
                .HasColumnType("datetime2");

            builder.HasKey("Id");

            builder.ToTable("Fleets");
        });

        // Usage counts per fleet and date in table FleetUsage. The fleet is named by the FleetName
        // string, with no foreign key to Fleets; the four counts and Date are NOT NULL.
        modelBuilder.Entity("Models.FleetUsage", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("AccountId")
                .HasColumnType("nvarchar(max)");

            builder.Property<int>("Available")
                .HasColumnType("int");

            builder.Property<DateTime>("Date")
                .HasColumnType("datetime2");

            builder.Property<int>("Desired")
                .HasColumnType("int");

            builder.Property<string>("FleetName")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Image")
                .HasColumnType("nvarchar(max)");

            builder.Property<int>("InUse")
                .HasColumnType("int");

            builder.Property<string>("Region")
                .HasColumnType("nvarchar(max)");

            builder.Property<int>("Running")
                .HasColumnType("int");

            builder.HasKey("Id");

            builder.ToTable("FleetUsage");
        });

        // Usage and cost per workspace in table Hours. HourlyCost, InitialCost, MonthlyCost,
        // Saving and TotalCost are nullable decimal(18,2); BillableHours and UsageThreshold are
        // NOT NULL ints. The workspace is identified by WorkspaceID and WorkSpaceDirectoryId,
        // neither tied to another table by a foreign key.
        modelBuilder.Entity("Models.Hours", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            // AccountId is capped at 25 characters here, wider than the 20 used by Bundle and
            // narrower than the 50 used by AutoProvision.
            builder.Property<string>("AccountId")
                .HasMaxLength(25)
                .HasColumnType("nvarchar(25)");

            builder.Property<int>("BillableHours")
                .HasColumnType("int");

            builder.Property<string>("BundleType")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // ChangeReported allows 250 characters, while InitialMode and NewMode are capped at
            // 50.
            builder.Property<string>("ChangeReported")
                .HasMaxLength(250)
                .HasColumnType("nvarchar(250)");

            builder.Property<DateTime>("DateFetched")
                .HasColumnType("datetime2");

            builder.Property<string>("Directory")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<decimal?>("HourlyCost")
                .HasColumnType("decimal(18,2)");

            builder.Property<decimal?>("InitialCost")
                .HasColumnType("decimal(18,2)");

            builder.Property<string>("InitialMode")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<decimal?>("MonthlyCost")
                .HasColumnType("decimal(18,2)");

            builder.Property<string>("NewMode")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<bool>("DorlafenCostOptimiser")
                .HasColumnType("bit");

            builder.Property<string>("Region")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // Saving is nullable; SQL SUM skips NULL values, so summing three rows holding 5.00,
            // NULL and 2.50 gives 7.50, and summing only NULLs gives NULL rather than 0.
            builder.Property<decimal?>("Saving")
                .HasColumnType("decimal(18,2)");

            builder.Property<decimal?>("TotalCost")
                .HasColumnType("decimal(18,2)");

            builder.Property<int>("UsageThreshold")
                .HasColumnType("int");

            // WorkSpaceDirectoryId is an int? with no foreign key, so the database does not check
            // it against DirectoryWorkspaces.
            builder.Property<int?>("WorkSpaceDirectoryId")
                .HasColumnType("int");

            builder.Property<string>("WorkspaceID")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.HasKey("Id");

            // Composite nonclustered index with WorkspaceID first: queries filtering by
            // WorkspaceID, or by both columns, can seek, while a filter on WorkSpaceDirectoryId
            // alone cannot use it. The index isn't unique, so many rows per workspace are allowed.
            builder.HasIndex("WorkspaceID", "WorkSpaceDirectoryId")
                .IsClustered(false);

            builder.ToTable("Hours");
        });

        // Image records in Images. Name is the only required string; most other strings are capped
        // at 256 characters, Region at 30 and Account at 20.
        modelBuilder.Entity("Models.Image", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("Account")
                .HasMaxLength(20)
                .HasColumnType("nvarchar(20)");

            builder.Property<string>("Description")
                .HasMaxLength(256)
                .HasColumnType("nvarchar(256)");

            builder.Property<string>("ErrorCode")
                .HasMaxLength(256)
                .HasColumnType("nvarchar(256)");

            builder.Property<string>("ErrorMessage")
                .HasMaxLength(256)
                .HasColumnType("nvarchar(256)");

            builder.Property<string>("ImageId")
                .HasMaxLength(256)
                .HasColumnType("nvarchar(256)");

            // IsRequired makes Name NOT NULL: an image row cannot be saved without a name of at
            // most 256 characters.
            builder.Property<string>("Name")
                .IsRequired()
                .HasMaxLength(256)
                .HasColumnType("nvarchar(256)");

            builder.Property<string>("OperatingSystem")
                .HasMaxLength(256)
                .HasColumnType("nvarchar(256)");

            builder.Property<string>("Region")
                .HasMaxLength(30)
                .HasColumnType("nvarchar(30)");

            builder.Property<string>("RequiredTenancy")
                .HasMaxLength(256)
                .HasColumnType("nvarchar(256)");

            builder.Property<string>("State")
                .HasMaxLength(256)
                .HasColumnType("nvarchar(256)");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            // UpdateAvailable is a NOT NULL bit, while Updates is unbounded nullable text.
            builder.Property<bool>("UpdateAvailable")
                .HasColumnType("bit");

            builder.Property<string>("Updates")
                .HasColumnType("nvarchar(max)");

            builder.HasKey("Id");

            builder.ToTable("Images");
        });

        // Cached location lookups stored in table LocationCaches. IpAddress is capped at 20
        // characters, which holds dotted IPv4 text (at most 15) but not full-length IPv6 text (up
        // to 39). No index covers IpAddress, so finding a cached entry reads the whole table.
        modelBuilder.Entity("Models.IpLocationCache", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("Country")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("IpAddress")
                .HasMaxLength(20)
                .HasColumnType("nvarchar(20)");

            // Latitude and Longitude are NOT NULL floats, so a row saved without coordinates
            // stores 0 and 0.
            builder.Property<double>("Latitude")
                .HasColumnType("float");

            builder.Property<double>("Longitude")
                .HasColumnType("float");

            builder.Property<string>("Region")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // UpdatedDate is a required datetime2.
            builder.Property<DateTime>("UpdatedDate")
                .HasColumnType("datetime2");

            builder.HasKey("Id");

            builder.ToTable("LocationCaches");
        });

        // Daily usage rows per workspace, with BillableHours and Sessions as NOT NULL ints and
        // Date required. Like Hours, it identifies a workspace by WorkspaceID plus
        // WorkSpaceDirectoryId under a nonclustered composite index and carries no foreign keys.
        modelBuilder.Entity("Models.DorlafenHours", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("AccountId")
                .HasMaxLength(25)
                .HasColumnType("nvarchar(25)");

            builder.Property<int>("BillableHours")
                .HasColumnType("int");

            builder.Property<string>("Bundle")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<DateTime>("Date")
                .HasColumnType("datetime2");

            builder.Property<string>("Directory")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // Mode allows 250 characters here, wider than the 50 allowed for modes in Hours.
            builder.Property<string>("Mode")
                .HasMaxLength(250)
                .HasColumnType("nvarchar(250)");

            builder.Property<string>("Region")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<int>("Sessions")
                .HasColumnType("int");

            builder.Property<int?>("WorkSpaceDirectoryId")
                .HasColumnType("int");

            builder.Property<string>("WorkspaceID")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.HasKey("Id");

            // Same column order as the index on Hours, so the same rule holds: a seek needs
            // WorkspaceID in the filter.
            builder.HasIndex("WorkspaceID", "WorkSpaceDirectoryId")
                .IsClustered(false);

            builder.ToTable("DorlafenHours");
        });

        // Portal-wide configuration row keyed by a Guid that EF Core creates on the client, since
        // no IDENTITY applies. ADPwd, ADUser, FQDN, NetBiosName and Region are required and NOT
        // NULL, so a row can't be saved until all five hold values. Most other members are NOT
        // NULL bit flags or nullable int settings.
        modelBuilder.Entity("Models.PortalConfiguration", builder =>
        {
            builder.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uniqueidentifier");

            // Required and capped at 350 characters, like most string settings in this entity.
            builder.Property<string>("ADPwd")
                .IsRequired()
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("ADUser")
                .IsRequired()
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            // APFrequency, APIJitter, APIRetry and ASTimeout are NOT NULL ints, stored as 0 when
            // left unset.
            builder.Property<int>("APFrequency")
                .HasColumnType("int");

            builder.Property<int>("APIJitter")
                .HasColumnType("int");

            builder.Property<int>("APIRetry")
                .HasColumnType("int");

            builder.Property<int>("ASTimeout")
                .HasColumnType("int");

            builder.Property<string>("AccountId")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<bool>("ActivityReporting")
                .HasColumnType("bit");

            builder.Property<string>("AdminGroup")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("AlternateEmail")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("AppGroup")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<bool>("AppStream")
                .HasColumnType("bit");

            builder.Property<string>("AppStreamAppGroup")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("AppStreamBucket")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("AppStreamGrpContext")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("AppStreamSettings")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<bool>("Applications")
                .HasColumnType("bit");

            builder.Property<string>("Authority")
                .HasMaxLength(500)
                .HasColumnType("nvarchar(500)");

            builder.Property<bool>("AutoChange")
                .HasColumnType("bit");

            builder.Property<bool>("AutoDelete")
                .HasColumnType("bit");

            builder.Property<bool>("AutoDeleteAutoStop")
                .HasColumnType("bit");

            // AutoDeleteDays and AutoDeleteSafetyDays are int?, the same as in AutoProvision, so
            // NULL stays distinct from 0 days.
            builder.Property<int?>("AutoDeleteDays")
                .HasColumnType("int");

            // AutoDeleteEnabledDate is DateTime?, NULL until a value is set.
            builder.Property<DateTime?>("AutoDeleteEnabledDate")
                .HasColumnType("datetime2");

            builder.Property<int?>("AutoDeleteSafetyDays")
                .HasColumnType("int");

            builder.Property<bool>("AutoProvision")
                .HasColumnType("bit");

            builder.Property<bool>("AwsBundles")
                .HasColumnType("bit");

            // BufferActivityQueue and BufferStatQueue are int?, so an unset size is NULL rather
            // than 0.
            builder.Property<int?>("BufferActivityQueue")
                .HasColumnType("int");

            builder.Property<int?>("BufferStatQueue")
                .HasColumnType("int");

            builder.Property<bool>("COFormat2")
                .HasColumnType("bit");

            builder.Property<string>("COVersion")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("ClientId")
                .HasMaxLength(300)
                .HasColumnType("nvarchar(300)");

            builder.Property<string>("ClientSecret")
                .HasMaxLength(300)
                .HasColumnType("nvarchar(300)");

            builder.Property<bool>("CloudPaging")
                .HasColumnType("bit");

            builder.Property<string>("CostBucket")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<bool>("CostOptimizer")
                .HasColumnType("bit");

            // CreatedTime, ExpiryTime and UpdateTime are NOT NULL datetime2 columns; any left
            // unset stores DateTime.MinValue.
            builder.Property<DateTime>("CreatedTime")
                .HasColumnType("datetime2");

            builder.Property<bool>("DameWare")
                .HasColumnType("bit");

            builder.Property<string>("DefaultUserOU")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<bool>("DisableDeleteComputerObject")
                .HasColumnType("bit");

            builder.Property<bool>("DisableLDAPs")
                .HasColumnType("bit");

            builder.Property<bool>("DisableScheduler")
                .HasColumnType("bit");

            builder.Property<bool>("DisableSelfService")
                .HasColumnType("bit");

            // DiscountPercent is a nullable decimal(18,2): 12.5 is stored as 12.50, and a third
            // decimal place is not kept.
            builder.Property<decimal?>("DiscountPercent")
                .HasColumnType("decimal(18,2)");

            builder.Property<bool>("DryRun")
                .HasColumnType("bit");

            builder.Property<string>("DynAppPath")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<bool>("DynamicApps")
                .HasColumnType("bit");

            builder.Property<bool>("EnableAdGroupSync")
                .HasColumnType("bit");

            builder.Property<bool>("EnableAwsSecrets")
                .HasColumnType("bit");

            // EntraClientId, EntraSecret and EntraTenantId are capped at 150 characters.
            builder.Property<string>("EntraClientId")
                .HasMaxLength(150)
                .HasColumnType("nvarchar(150)");

            builder.Property<bool>("EntraEnabled")
                .HasColumnType("bit");

            builder.Property<string>("EntraSecret")
                .HasMaxLength(150)
                .HasColumnType("nvarchar(150)");

            builder.Property<string>("EntraTenantId")
                .HasMaxLength(150)
                .HasColumnType("nvarchar(150)");

            builder.Property<DateTime>("ExpiryTime")
                .HasColumnType("datetime2");

            builder.Property<string>("FQDN")
                .IsRequired()
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<bool>("Forest")
                .HasColumnType("bit");

            builder.Property<string>("ForestAccount")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("ForestGroupOu")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("ForestPassword")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("FromEmail")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<bool>("GlobalAST")
                .HasColumnType("bit");

            builder.Property<bool>("HAMaster")
                .HasColumnType("bit");

            builder.Property<bool>("HASql")
                .HasColumnType("bit");

            builder.Property<bool>("HAWeb")
                .HasColumnType("bit");

            builder.Property<int?>("HMU")
                .HasColumnType("int");

            builder.Property<int?>("HPU")
                .HasColumnType("int");

            builder.Property<string>("Hash")
                .HasColumnType("nvarchar(max)");

            builder.Property<int?>("LMU")
                .HasColumnType("int");

            builder.Property<int?>("LPU")
                .HasColumnType("int");

            // LicenseCheckFailedCount is int? while LicenseCount is a NOT NULL int.
            builder.Property<int?>("LicenseCheckFailedCount")
                .HasColumnType("int");

            builder.Property<int>("LicenseCount")
                .HasColumnType("int");

            builder.Property<string>("LogGroup")
                .HasMaxLength(300)
                .HasColumnType("nvarchar(300)");

            builder.Property<string>("LoginButtonName")
                .HasMaxLength(300)
                .HasColumnType("nvarchar(300)");

            builder.Property<bool>("MSRA")
                .HasColumnType("bit");

            builder.Property<bool>("MultiAccount")
                .HasColumnType("bit");

            builder.Property<bool>("MultiRegion")
                .HasColumnType("bit");

            builder.Property<string>("NetBiosName")
                .IsRequired()
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<bool>("NonForestHasRun")
                .HasColumnType("bit");

            builder.Property<string>("NumecentAccount")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("NumecentPassword")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<bool>("OIDCAuthentication")
                .HasColumnType("bit");

            builder.Property<bool>("OnPremise")
                .HasColumnType("bit");

            builder.Property<bool>("PEmails")
                .HasColumnType("bit");

            builder.Property<string>("PortalURL")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            // PreferredDomain and ReportEmail are capped at 250 characters, unlike the 350 used by
            // most string settings here.
            builder.Property<string>("PreferredDomain")
                .HasMaxLength(250)
                .HasColumnType("nvarchar(250)");

            builder.Property<string>("ProxyAddress")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<bool>("RDP")
                .HasColumnType("bit");

            builder.Property<bool>("Reboot")
                .HasColumnType("bit");

            builder.Property<string>("RebootTag")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("Region")
                .IsRequired()
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("RemotePwd")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("RemoteUser")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("ReportEmail")
                .HasMaxLength(250)
                .HasColumnType("nvarchar(250)");

            // RetentionDays, SMTPPort, ServiceUpdateFrequency, SessionTimeout and TimeOffset are
            // int?, NULL when unset; the column applies no range check to them.
            builder.Property<int?>("RetentionDays")
                .HasColumnType("int");

            builder.Property<int?>("SMTPPort")
                .HasColumnType("int");

            builder.Property<string>("SMTPPwd")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("SMTPServer")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<bool>("SMTPTLS")
                .HasColumnType("bit");

            builder.Property<string>("SMTPUser")
                .HasMaxLength(350)
                .HasColumnType("nvarchar(350)");

            builder.Property<string>("Salt")
                .HasColumnType("nvarchar(max)");

            // SecretName is capped at 100 characters and SecretRegion at 30.
            builder.Property<string>("SecretName")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            builder.Property<string>("SecretRegion")
                .HasMaxLength(30)
                .HasColumnType("nvarchar(30)");

            builder.Property<int?>("ServiceUpdateFrequency")
                .HasColumnType("int");

            builder.Property<int?>("SessionTimeout")
                .HasColumnType("int");

            builder.Property<bool>("TagNames")
                .HasColumnType("bit");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.Property<int?>("TimeOffset")
                .HasColumnType("int");

            builder.Property<bool>("UnhealthyReboot")
                .HasColumnType("bit");

            builder.Property<bool>("UpdateComputerDescription")
                .HasColumnType("bit");

            builder.Property<DateTime>("UpdateTime")
                .HasColumnType("datetime2");

            builder.Property<bool>("UseSystemProxy")
                .HasColumnType("bit");

            builder.Property<bool>("UserChangePassword")
                .HasColumnType("bit");

            builder.Property<bool>("UserMigrate")
                .HasColumnType("bit");

            builder.Property<bool>("UserRebuild")
                .HasColumnType("bit");

            builder.Property<bool>("UserRestore")
                .HasColumnType("bit");

            // Version allows at most 10 characters; a longer value is refused by SQL Server.
            builder.Property<string>("Version")
                .HasMaxLength(10)
                .HasColumnType("nvarchar(10)");

            builder.Property<bool>("WorkSpaces")
                .HasColumnType("bit");

            builder.Property<bool>("Wsus")
                .HasColumnType("bit");

            builder.Property<bool>("WsusHttps")
                .HasColumnType("bit");

            builder.Property<int?>("WsusPort")
                .HasColumnType("int");

            builder.Property<string>("WsusUrl")
                .HasMaxLength(150)
                .HasColumnType("nvarchar(150)");

            // isValid keeps its lower-case first letter as the column name.
            builder.Property<bool>("isValid")
                .HasColumnType("bit");

            builder.HasKey("Id");

            builder.ToTable("PortalConfiguration");
        });

        // Tags attached to a workspace, stored in the table named Tags. DirectoryWorkspaceId
        // becomes a required, cascading foreign key to DirectoryWorkspace's DirectoryWorkspaceId,
        // so each tag belongs to exactly one workspace and is deleted with it.
        modelBuilder.Entity("Models.PortalTag", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<int>("DirectoryWorkspaceId")
                .HasColumnType("int");

            builder.Property<string>("TagName")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("TagValue")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.HasKey("Id");

            // Index backing the foreign key, used to load a workspace's WorkspaceTags collection
            // and to cascade deletes.
            builder.HasIndex("DirectoryWorkspaceId");

            builder.ToTable("Tags");
        });

        // Task row in PortalTasks, tracked through Step, Completed and several NOT NULL status
        // flags. TaskTag rows depend on it through a cascading foreign key. WorkSpaceDirectoryId
        // is an int? with no foreign key, and message, originalcomputername and workspaceid keep
        // their lower-case names as columns.
        modelBuilder.Entity("Models.PortalTask", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("Account")
                .HasMaxLength(20)
                .HasColumnType("nvarchar(20)");

            // ActionDateTime is DateTime? while ActionTime is TimeSpan? mapped to SQL time, so
            // ActionTime must stay between zero and just under 24 hours.
            builder.Property<DateTime?>("ActionDateTime")
                .HasColumnType("datetime2");

            builder.Property<TimeSpan?>("ActionTime")
                .HasColumnType("time");

            builder.Property<string>("BundleId")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("Company")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<bool>("Completed")
                .HasColumnType("bit");

            builder.Property<bool>("CopyUser")
                .HasColumnType("bit");

            builder.Property<string>("CreateOU")
                .HasMaxLength(250)
                .HasColumnType("nvarchar(250)");

            builder.Property<bool>("CreateUser")
                .HasColumnType("bit");

            builder.Property<bool>("CreateWorkpace")
                .HasColumnType("bit");

            builder.Property<bool>("DeleteComputerObject")
                .HasColumnType("bit");

            builder.Property<string>("Department")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("DirectoryId")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("Email")
                .HasMaxLength(150)
                .HasColumnType("nvarchar(150)");

            builder.Property<bool>("EmailSent")
                .HasColumnType("bit");

            builder.Property<bool>("EncryptRoot")
                .HasColumnType("bit");

            builder.Property<bool>("EncryptUser")
                .HasColumnType("bit");

            builder.Property<string>("FirstName")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("Initiator")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("InitiatorEmail")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("JobTitle")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("Password")
                .HasColumnType("nvarchar(max)");

            builder.Property<bool>("Reboot")
                .HasColumnType("bit");

            builder.Property<string>("RunningMode")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // Step is a NOT NULL int; a task saved without setting it stores 0.
            builder.Property<int>("Step")
                .HasColumnType("int");

            builder.Property<string>("Surname")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // T1N through T3V are six nullable unbounded string columns held on the task row
            // itself rather than in a separate table.
            builder.Property<string>("T1N")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("T1V")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("T2N")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("T2V")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("T3N")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("T3V")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            // UpdateTime is required; a task saved without it stores DateTime.MinValue.
            builder.Property<DateTime>("UpdateTime")
                .HasColumnType("datetime2");

            builder.Property<bool>("UserCreated")
                .HasColumnType("bit");

            builder.Property<string>("UserName")
                .HasMaxLength(250)
                .HasColumnType("nvarchar(250)");

            builder.Property<string>("UserToCopy")
                .HasMaxLength(250)
                .HasColumnType("nvarchar(250)");

            builder.Property<bool>("WorkSpaceCreated")
                .HasColumnType("bit");

            // WorkSpaceDirectoryId is an int? with no foreign key, so the database does not check
            // it against DirectoryWorkspaces.
            builder.Property<int?>("WorkSpaceDirectoryId")
                .HasColumnType("int");

            builder.Property<string>("message")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("originalcomputername")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("workspaceid")
                .HasColumnType("nvarchar(max)");

            builder.HasKey("Id");

            builder.ToTable("PortalTasks");
        });

        // Rate-limit records in RateExceededLogs, with the account and region held in Accountid
        // and Regionid as unbounded strings. DynamicJitter is a NOT NULL int and TimeStamp is
        // required.
        modelBuilder.Entity("Models.RateExceededLog", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("Accountid")
                .HasColumnType("nvarchar(max)");

            builder.Property<int>("DynamicJitter")
                .HasColumnType("int");

            builder.Property<bool>("Exceeded")
                .HasColumnType("bit");

            builder.Property<string>("Regionid")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.Property<DateTime>("TimeStamp")
                .HasColumnType("datetime2");

            builder.HasKey("Id");

            builder.ToTable("RateExceededLogs");
        });

        // Reboot tracking in RebootLogs. WorkSpaceDirectoryId is a NOT NULL int here, but no
        // foreign key ties it to DirectoryWorkspaces; Created and Updated are required.
        modelBuilder.Entity("Models.RebootLog", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<bool>("AlertLogged")
                .HasColumnType("bit");

            builder.Property<DateTime>("Created")
                .HasColumnType("datetime2");

            builder.Property<string>("CurrentState")
                .HasColumnType("nvarchar(max)");

            builder.Property<bool>("Rebooted")
                .HasColumnType("bit");

            builder.Property<bool>("RecoveryReboot")
                .HasColumnType("bit");

            builder.Property<DateTime>("Updated")
                .HasColumnType("datetime2");

            builder.Property<int>("WorkSpaceDirectoryId")
                .HasColumnType("int");

            builder.HasKey("Id");

            builder.ToTable("RebootLogs");
        });

        // Reboot request audit rows in RebootRequestAudits. Code allows at most 6 characters, so a
        // 7-character code is refused; RegistrationCode allows 25, and Completed and Expired are
        // NOT NULL flags.
        modelBuilder.Entity("Models.RebootRequestAudit", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("Code")
                .HasMaxLength(6)
                .HasColumnType("nvarchar(6)");

            builder.Property<bool>("Completed")
                .HasColumnType("bit");

            builder.Property<string>("Domain")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            builder.Property<DateTime>("EventTime")
                .HasColumnType("datetime2");

            builder.Property<bool>("Expired")
                .HasColumnType("bit");

            builder.Property<string>("RegistrationCode")
                .HasMaxLength(25)
                .HasColumnType("nvarchar(25)");

            builder.Property<string>("Username")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            builder.HasKey("Id");

            builder.ToTable("RebootRequestAudits");
        });

        // Region lookup table in Regions. RegionName, DrRegionName and SystemName are capped at 50
        // characters with no unique index, so duplicate region rows are allowed.
        modelBuilder.Entity("Models.Region", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<bool>("AppStreamAvailable")
                .HasColumnType("bit");

            builder.Property<string>("DrRegionName")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("RegionName")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("SystemName")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.HasKey("Id");

            builder.ToTable("Regions");
        });

        // Quota figures per account and region in ServiceQuotas: eight NOT NULL int counters,
        // stored as 0 when unset, plus an unbounded Error text.
        modelBuilder.Entity("Models.ServiceQuota", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("Account")
                .HasMaxLength(25)
                .HasColumnType("nvarchar(25)");

            builder.Property<string>("Error")
                .HasColumnType("nvarchar(max)");

            builder.Property<int>("GraphicsProWs")
                .HasColumnType("int");

            builder.Property<int>("GraphicsWs")
                .HasColumnType("int");

            builder.Property<int>("GraphicsWsFree")
                .HasColumnType("int");

            builder.Property<int>("GraphicsWsProFree")
                .HasColumnType("int");

            builder.Property<string>("Region")
                .HasMaxLength(25)
                .HasColumnType("nvarchar(25)");

            builder.Property<int>("StandardWs")
                .HasColumnType("int");

            builder.Property<int>("StandardWsFree")
                .HasColumnType("int");

            builder.Property<int>("StandbyWs")
                .HasColumnType("int");

            builder.Property<int>("StandbyWsFree")
                .HasColumnType("int");

            builder.HasKey("Id");

            builder.ToTable("ServiceQuotas");
        });

        // Session records in Sessions, mixing PascalCase and snake_case property names that become
        // column names as written. session_start_time and session_end_time are NOT NULL, so a
        // session row needs both values.
        modelBuilder.Entity("Models.Session", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("Application")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<DateTime>("DateReceived")
                .HasColumnType("datetime2");

            builder.Property<string>("Region")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<bool>("application_settings_enabled")
                .HasColumnType("bit");

            builder.Property<string>("authentication_type")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("authentication_type_user_id")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("aws_account_id")
                .HasColumnType("nvarchar(max)");

            // client_ip_addresses, fleet_name and stack_name allow 255 characters; most other
            // strings here allow 50.
            builder.Property<string>("client_ip_addresses")
                .HasMaxLength(255)
                .HasColumnType("nvarchar(255)");

            builder.Property<bool>("connected_at_least_once")
                .HasColumnType("bit");

            builder.Property<bool>("domain_joined")
                .HasColumnType("bit");

            builder.Property<string>("eni_private_ip_address")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("fleet_name")
                .HasMaxLength(255)
                .HasColumnType("nvarchar(255)");

            builder.Property<bool>("google_drive_enabled")
                .HasColumnType("bit");

            builder.Property<string>("home_folders_storage_location")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("instance_type")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // max_session_duration is int? while session_duration_in_seconds is a NOT NULL int
            // whose ceiling is 2,147,483,647.
            builder.Property<int?>("max_session_duration")
                .HasColumnType("int");

            builder.Property<bool>("one_drive_enabled")
                .HasColumnType("bit");

            builder.Property<int>("session_duration_in_seconds")
                .HasColumnType("int");

            builder.Property<DateTime>("session_end_time")
                .HasColumnType("datetime2");

            builder.Property<DateTime>("session_start_time")
                .HasColumnType("datetime2");

            builder.Property<string>("session_type")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("stack_name")
                .HasMaxLength(255)
                .HasColumnType("nvarchar(255)");

            builder.Property<string>("stream_view")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("user_arn")
                .HasMaxLength(150)
                .HasColumnType("nvarchar(150)");

            builder.Property<string>("user_id")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("user_session_id")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("user_settings_clipboard_copy_from_local_device")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("user_settings_clipboard_copy_to_local_device")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("user_settings_file_download")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("user_settings_file_upload")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("user_settings_printing_to_local_device")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.HasKey("Id");

            builder.ToTable("Sessions");
        });

        // Statistics rows in Stats, keyed by lower-case id. Memory and disk figures are bigint
        // (long), holding values past int's 2,147,483,647 limit, while ProcessorCount and
        // ProcessorInUse stay int. Uptime is double? and Updatetime is required.
        modelBuilder.Entity("Models.Stat", builder =>
        {
            builder.Property<int>("id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("id"));

            builder.Property<long>("AvailablePhysicalMemory")
                .HasColumnType("bigint");

            builder.Property<long>("AvailableVirtualMemory")
                .HasColumnType("bigint");

            // ComputeTypeName is capped at 25 characters, short enough to serve as an index key
            // column below.
            builder.Property<string>("ComputeTypeName")
                .HasMaxLength(25)
                .HasColumnType("nvarchar(25)");

            builder.Property<long>("MemoryInUse")
                .HasColumnType("bigint");

            builder.Property<string>("OsVersion")
                .HasMaxLength(20)
                .HasColumnType("nvarchar(20)");

            builder.Property<long>("PhysicalMemory")
                .HasColumnType("bigint");

            builder.Property<int>("ProcessorCount")
                .HasColumnType("int");

            builder.Property<int>("ProcessorInUse")
                .HasColumnType("int");

            builder.Property<long>("RootAvailable")
                .HasColumnType("bigint");

            builder.Property<long>("RootTotal")
                .HasColumnType("bigint");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.Property<DateTime>("Updatetime")
                .HasColumnType("datetime2");

            builder.Property<double?>("Uptime")
                .HasColumnType("float");

            builder.Property<long>("UserAvailable")
                .HasColumnType("bigint");

            builder.Property<long>("UserTotal")
                .HasColumnType("bigint");

            builder.Property<string>("Username")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<long>("VirtualMemory")
                .HasColumnType("bigint");

            builder.HasKey("id");

            // Index named IX_StatsFetch with ComputeTypeName first and Updatetime second: a query
            // filtering on one ComputeTypeName and a range of Updatetime seeks straight to that
            // range in time order, while a filter on Updatetime alone cannot seek with it.
            builder.HasIndex(new[] { "ComputeTypeName", "Updatetime" }, "IX_StatsFetch");

            builder.ToTable("Stats");
        });

        // Tag names in TagNames, with a NOT NULL FixedValues flag. TagValue rows reference this
        // entity through a cascading foreign key, with no collection navigation on this side.
        modelBuilder.Entity("Models.TagName", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<bool>("FixedValues")
                .HasColumnType("bit");

            builder.Property<string>("Name")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.HasKey("Id");

            builder.ToTable("TagNames");
        });

        // Allowed values per tag name in TagValues. TagNameId becomes a required, cascading
        // foreign key, so deleting a tag name deletes all of its values.
        modelBuilder.Entity("Models.TagValue", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<int>("TagNameId")
                .HasColumnType("int");

            builder.Property<string>("Value")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.HasKey("Id");

            // Index backing the TagNameId foreign key, used to list a name's values and to cascade
            // deletes.
            builder.HasIndex("TagNameId");

            builder.ToTable("TagValues");
        });

        // Tags attached to a PortalTask in TaskTags. TaskId becomes a required, cascading foreign
        // key, so deleting a task deletes its tags.
        modelBuilder.Entity("Models.TaskTag", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("TagName")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("TagValue")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<int>("TaskId")
                .HasColumnType("int");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.HasKey("Id");

            builder.HasIndex("TaskId");

            builder.ToTable("TaskTags");
        });

        // Tenants keyed by a string. nvarchar(450) keeps the key at 450 × 2 = 900 bytes, within
        // SQL Server's clustered key limit. Tenant is the principal for TenantConfigOption through
        // the ConfigOptions collection.
        modelBuilder.Entity("Models.Tenant", builder =>
        {
            builder.Property<string>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("nvarchar(450)");

            builder.Property<string>("Name")
                .HasColumnType("nvarchar(max)");

            builder.HasKey("Id");

            builder.ToTable("Tenants");
        });

        // Named configuration options per tenant in TenantConfigOption. The relationship to Tenant
        // is optional, so TenantId may be NULL, and nothing makes ConfigName unique per tenant.
        modelBuilder.Entity("Models.TenantConfigOption", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("ConfigName")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("ConfigOption")
                .HasColumnType("nvarchar(max)");

            // Narrowed to nvarchar(450) to match Tenant.Id; an indexed foreign-key column can't be
            // nvarchar(max), which the other TenantId columns in this model are.
            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(450)");

            builder.HasKey("Id");

            // Index backing the TenantId foreign key, used when loading a tenant's ConfigOptions.
            builder.HasIndex("TenantId");

            builder.ToTable("TenantConfigOption");
        });

        // Per-user tile visibility, one NOT NULL bit per tile in UserTileConfigurations. UserId is
        // an unbounded string while WsmUser.Id is a Guid, and no foreign key or index links the
        // two, so the database does not tie rows to users.
        modelBuilder.Entity("Models.UserTileConfiguration", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<bool>("AlwaysOn")
                .HasColumnType("bit");

            builder.Property<bool>("AutoStop")
                .HasColumnType("bit");

            builder.Property<bool>("AvailableIPs")
                .HasColumnType("bit");

            builder.Property<bool>("Connected")
                .HasColumnType("bit");

            builder.Property<bool>("DisabledUser")
                .HasColumnType("bit");

            builder.Property<bool>("Disconnects")
                .HasColumnType("bit");

            builder.Property<bool>("Healthy")
                .HasColumnType("bit");

            builder.Property<bool>("Licenses")
                .HasColumnType("bit");

            builder.Property<bool>("Orphaned")
                .HasColumnType("bit");

            builder.Property<bool>("OutStandingTasks")
                .HasColumnType("bit");

            builder.Property<bool>("RateExceptions")
                .HasColumnType("bit");

            builder.Property<bool>("Recommendations")
                .HasColumnType("bit");

            builder.Property<bool>("StandbyWorkSpaces")
                .HasColumnType("bit");

            builder.Property<bool>("Stopped")
                .HasColumnType("bit");

            builder.Property<bool>("UnHealthy")
                .HasColumnType("bit");

            builder.Property<bool>("Unused")
                .HasColumnType("bit");

            builder.Property<string>("UserId")
                .HasColumnType("nvarchar(max)");

            builder.Property<bool>("WorkspacesLowVolume")
                .HasColumnType("bit");

            builder.HasKey("Id");

            builder.ToTable("UserTileConfigurations");
        });

        // Pool records in WorkspacePools. Each row has an identity int Id and a separate string
        // PoolId; history and session rows reference the int Id, while the peak-count table stores
        // a string PoolId.
        modelBuilder.Entity("Models.WorkSpacePool", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("Account")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // The four session counts and three timeout values are NOT NULL ints, stored as 0 when
            // unset; a timeout in seconds tops out at 2,147,483,647.
            builder.Property<int>("ActiveUserSessions")
                .HasColumnType("int");

            builder.Property<int>("ActualUserSessions")
                .HasColumnType("int");

            builder.Property<int>("AvailableUserSessions")
                .HasColumnType("int");

            builder.Property<string>("BundleId")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // CreatedAt and LastUpdated are required datetime2 columns.
            builder.Property<DateTime>("CreatedAt")
                .HasColumnType("datetime2");

            builder.Property<string>("Description")
                .HasMaxLength(200)
                .HasColumnType("nvarchar(200)");

            builder.Property<int>("DesiredUserSessions")
                .HasColumnType("int");

            builder.Property<string>("DirectoryId")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<int>("DisconnectTimeoutInSeconds")
                .HasColumnType("int");

            builder.Property<int>("IdleDisconnectTimeoutInSeconds")
                .HasColumnType("int");

            builder.Property<DateTime>("LastUpdated")
                .HasColumnType("datetime2");

            builder.Property<int>("MaxUserDurationInSeconds")
                .HasColumnType("int");

            builder.Property<string>("PoolArn")
                .HasMaxLength(200)
                .HasColumnType("nvarchar(200)");

            builder.Property<string>("PoolId")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("PoolName")
                .HasMaxLength(200)
                .HasColumnType("nvarchar(200)");

            builder.Property<string>("Region")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<string>("State")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.HasKey("Id");

            builder.ToTable("WorkspacePools");
        });

        // Point-in-time copies of pool figures in WorkspacePoolHistory. PoolId becomes a required,
        // cascading foreign key to WorkSpacePool.Id, so deleting a pool deletes its history, and
        // the pool exposes no collection of these rows.
        modelBuilder.Entity("Models.WorkSpacePoolHistory", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<int>("ActiveUserSessions")
                .HasColumnType("int");

            builder.Property<int>("ActualUserSessions")
                .HasColumnType("int");

            builder.Property<int>("AvailableUserSessions")
                .HasColumnType("int");

            builder.Property<DateTime>("Date")
                .HasColumnType("datetime2");

            builder.Property<int>("DesiredUserSessions")
                .HasColumnType("int");

            builder.Property<int>("DisconnectTimeoutInSeconds")
                .HasColumnType("int");

            builder.Property<int>("IdleDisconnectTimeoutInSeconds")
                .HasColumnType("int");

            builder.Property<int>("MaxUserDurationInSeconds")
                .HasColumnType("int");

            builder.Property<int>("PoolId")
                .HasColumnType("int");

            builder.Property<string>("State")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.HasKey("Id");

            // Index backing the PoolId foreign key, used to read one pool's history and to cascade
            // deletes.
            builder.HasIndex("PoolId");

            builder.ToTable("WorkspacePoolHistory");
        });

        // Price list in WorkSpacePricing. Cpu and Memory are NOT NULL floats and EffectiveDate is
        // required; no unique index exists, so several rows may share the same Sku, Region and
        // date.
        modelBuilder.Entity("Models.WorkSpacePrice", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("BundleName")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            builder.Property<bool>("Byol")
                .HasColumnType("bit");

            builder.Property<double>("Cpu")
                .HasColumnType("float");

            builder.Property<string>("Description")
                .HasMaxLength(200)
                .HasColumnType("nvarchar(200)");

            builder.Property<DateTime>("EffectiveDate")
                .HasColumnType("datetime2");

            builder.Property<double>("Memory")
                .HasColumnType("float");

            builder.Property<string>("OperatingSystem")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            // decimal(14,5) keeps 9 digits before the point and 5 after, so prices up to
            // 999,999,999.99999 fit: 0.12345 is kept whole, while a sixth decimal place is not.
            // HasPrecision and the column type state the same precision.
            builder.Property<decimal>("PricePerUnit")
                .HasPrecision(14, 5)
                .HasColumnType("decimal(14,5)");

            builder.Property<string>("Region")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            // Sku allows 500 characters, the widest string in this entity.
            builder.Property<string>("Sku")
                .HasMaxLength(500)
                .HasColumnType("nvarchar(500)");

            builder.Property<string>("Unit")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            builder.Property<string>("UsageType")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            builder.HasKey("Id");

            builder.ToTable("WorkSpacePricing");
        });

        // Activity records in the table named Activities, with ActivityTime required and
        // ComputeTypeName and Username capped so they can be index key columns.
        modelBuilder.Entity("Models.WorkspaceActivity", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            // HasColumnName stores the Activity property in a column named ActivityDescription;
            // LINQ queries use Activity, while raw SQL must use ActivityDescription.
            builder.Property<string>("Activity")
                .HasColumnType("nvarchar(max)")
                .HasColumnName("ActivityDescription");

            builder.Property<DateTime>("ActivityTime")
                .HasColumnType("datetime2");

            builder.Property<string>("ComputeTypeName")
                .HasMaxLength(25)
                .HasColumnType("nvarchar(25)");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Username")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.HasKey("Id");

            // Index named IX_WorkSpId over ComputeTypeName, Username and ActivityTime in that
            // order: equality filters on the first two columns followed by a time range seek
            // directly, and leaving out ComputeTypeName prevents a seek.
            builder.HasIndex(new[] { "ComputeTypeName", "Username", "ActivityTime" }, "IX_WorkSpId");

            builder.ToTable("Activities");
        });

        // Charges in WorkspaceCharges, keyed by the identity column ChargeeId rather than Id.
        // Hourly, Initial and Monthly are NOT NULL decimal(18,2), stored as 0.00 when unset, and
        // UsageThreshold is int?.
        modelBuilder.Entity("Models.WorkspaceCharge", builder =>
        {
            builder.Property<int>("ChargeeId")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("ChargeeId"));

            builder.Property<string>("Bundle")
                .HasColumnType("nvarchar(max)");

            builder.Property<decimal>("Hourly")
                .HasColumnType("decimal(18,2)");

            builder.Property<decimal>("Initial")
                .HasColumnType("decimal(18,2)");

            builder.Property<decimal>("Monthly")
                .HasColumnType("decimal(18,2)");

            builder.Property<string>("Region")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Root")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.Property<int?>("UsageThreshold")
                .HasColumnType("int");

            builder.Property<string>("User")
                .HasColumnType("nvarchar(max)");

            builder.HasKey("ChargeeId");

            builder.ToTable("WorkspaceCharges");
        });

        // Session rows in WorkspacesPoolSessions. PoolId becomes a required, cascading foreign key
        // to WorkSpacePool and appears in its Sessions collection; WorkspacePriceId is an optional
        // foreign key to WorkSpacePrice. Among the dates, only SessionEndedTime is nullable.
        modelBuilder.Entity("Models.WorkspacePoolSessionInfo", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("Account")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("AwsPoolId")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("ConnectionState")
                .HasColumnType("nvarchar(max)");

            builder.Property<DateTime>("CreationDate")
                .HasColumnType("datetime2");

            // DurationHours is a NOT NULL float, so fractional hours such as 1.5 are kept.
            builder.Property<double>("DurationHours")
                .HasColumnType("float");

            builder.Property<DateTime>("ExpirationTime")
                .HasColumnType("datetime2");

            builder.Property<string>("InstanceId")
                .HasColumnType("nvarchar(max)");

            // int to match WorkSpacePool.Id, the identity key it references, not the pool's string
            // PoolId.
            builder.Property<int>("PoolId")
                .HasColumnType("int");

            builder.Property<string>("Region")
                .HasColumnType("nvarchar(max)");

            builder.Property<DateTime?>("SessionEndedTime")
                .HasColumnType("datetime2");

            builder.Property<string>("SessionId")
                .HasColumnType("nvarchar(max)");

            builder.Property<DateTime>("StartTime")
                .HasColumnType("datetime2");

            builder.Property<string>("UserId")
                .HasColumnType("nvarchar(max)");

            builder.Property<int?>("WorkspacePriceId")
                .HasColumnType("int");

            builder.HasKey("Id");

            // One index per foreign key, used to load a pool's sessions or all sessions priced by
            // one WorkSpacePrice row.
            builder.HasIndex("PoolId");

            builder.HasIndex("WorkspacePriceId");

            builder.ToTable("WorkspacesPoolSessions");
        });

        // Peak session counts in WorkspacesPoolSessionPeakCount. PoolId here is nvarchar(50) with
        // no foreign key, unlike the int PoolId in the history and session tables, so it cannot
        // reference WorkSpacePool.Id and the database does not check it.
        modelBuilder.Entity("Models.WorkspacePoolSessionPeak", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<int>("Count")
                .HasColumnType("int");

            builder.Property<DateTime>("Date")
                .HasColumnType("datetime2");

            builder.Property<string>("PoolId")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.HasKey("Id");

            builder.ToTable("WorkspacesPoolSessionPeakCount");
        });

        // Creation and deletion log rows in WorkspaceProvisionLogs. Month and Year are NOT NULL
        // ints stored alongside LogDate; no constraint keeps them in step with it.
        modelBuilder.Entity("Models.WorkspaceProvisionLog", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<bool>("Creation")
                .HasColumnType("bit");

            builder.Property<bool>("Deletion")
                .HasColumnType("bit");

            builder.Property<DateTime>("LogDate")
                .HasColumnType("datetime2");

            builder.Property<int>("Month")
                .HasColumnType("int");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Username")
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)");

            builder.Property<string>("WorkspaceId")
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)");

            builder.Property<int>("Year")
                .HasColumnType("int");

            builder.HasKey("Id");

            builder.ToTable("WorkspaceProvisionLogs");
        });

        // Pool user records in WorkspacesPoolUser. Username is capped at 150 characters but has no
        // unique index, so two rows may share a username, unlike WorkspacesWebUser.
        modelBuilder.Entity("Models.WorkspacesPoolUser", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("BillingContact")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("ChargeCode")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Country")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Firm")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Firstname")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Function")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("SecondaryContact")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Surname")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Username")
                .HasMaxLength(150)
                .HasColumnType("nvarchar(150)");

            builder.HasKey("Id");

            builder.ToTable("WorkspacesPoolUser");
        });

        // Web configuration per account and region, all three strings nullable and unbounded.
        modelBuilder.Entity("Models.WorkspacesWebConfiguration", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("Account")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("BucketName")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Region")
                .HasColumnType("nvarchar(max)");

            builder.HasKey("Id");

            builder.ToTable("WorkspacesWebConfigurations");
        });

        // Instance prices in WorkspacesWebInstancePrices; PriceHour and PriceUser are NOT NULL
        // decimal(18,2). WorkspacesWebPortal rows may reference this entity through
        // InstancePriceId.
        modelBuilder.Entity("Models.WorkspacesWebInstancePrice", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("InstanceType")
                .HasColumnType("nvarchar(max)");

            builder.Property<decimal>("PriceHour")
                .HasColumnType("decimal(18,2)");

            builder.Property<decimal>("PriceUser")
                .HasColumnType("decimal(18,2)");

            builder.Property<string>("Region")
                .HasColumnType("nvarchar(max)");

            builder.HasKey("Id");

            builder.ToTable("WorkspacesWebInstancePrices");
        });

        // Web access log rows in WorkspacesWebLogs. PortalId and PortalUserId are int? optional
        // foreign keys to WorkspacesWebPortal and WorkspacesWebUser, so a log row may name
        // neither.
        modelBuilder.Entity("Models.WorkspacesWebLog", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<Guid>("BucketFileIdentifier")
                .HasColumnType("uniqueidentifier");

            builder.Property<string>("EventType")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("PortalArn")
                .HasColumnType("nvarchar(max)");

            builder.Property<int?>("PortalId")
                .HasColumnType("int");

            builder.Property<int?>("PortalUserId")
                .HasColumnType("int");

            builder.Property<DateTime>("Timestamp")
                .HasColumnType("datetime2");

            builder.Property<string>("Title")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Url")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("UserName")
                .HasColumnType("nvarchar(max)");

            builder.HasKey("Id");

            // Nonclustered, non-unique index on BucketFileIdentifier: many log rows may share one
            // identifier, and rows from one identifier can be found without a table scan.
            builder.HasIndex("BucketFileIdentifier")
                .IsClustered(false);

            builder.HasIndex("PortalId");

            builder.HasIndex("PortalUserId");

            builder.ToTable("WorkspacesWebLogs");
        });

        // Portal records in WorkspacesWebPortals. The ARN-style strings are capped at 2048
        // characters, and InstancePriceId is an optional foreign key to
        // WorkspacesWebInstancePrice.
        modelBuilder.Entity("Models.WorkspacesWebPortal", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("Arn")
                .HasMaxLength(2048)
                .HasColumnType("nvarchar(2048)");

            builder.Property<string>("AwsAccount")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("DisplayName")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("EndPoint")
                .HasColumnType("nvarchar(max)");

            builder.Property<int?>("InstancePriceId")
                .HasColumnType("int");

            builder.Property<string>("InstanceType")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("IpAccessSettingsArn")
                .HasMaxLength(2048)
                .HasColumnType("nvarchar(2048)");

            // MaxConcurrentSessions is a NOT NULL int, 0 unless set.
            builder.Property<int>("MaxConcurrentSessions")
                .HasColumnType("int");

            builder.Property<string>("NetworkSettingsArn")
                .HasMaxLength(2048)
                .HasColumnType("nvarchar(2048)");

            builder.Property<string>("Region")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Status")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("StatusReason")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("TrustStoreArn")
                .HasMaxLength(2048)
                .HasColumnType("nvarchar(2048)");

            builder.Property<string>("UserAccessLoggingSettingsArn")
                .HasMaxLength(2048)
                .HasColumnType("nvarchar(2048)");

            builder.Property<string>("UserSettingsArn")
                .HasMaxLength(2048)
                .HasColumnType("nvarchar(2048)");

            builder.HasKey("Id");

            // Unique filtered index on Arn: without the filter, SQL Server treats NULLs as equal
            // in a unique index and would allow only one portal with no Arn. With it, any number
            // of NULL-Arn rows may exist, while a second row with an Arn already present is
            // refused.
            builder.HasIndex("Arn")
                .IsUnique()
                .HasFilter("[Arn] IS NOT NULL");

            builder.HasIndex("InstancePriceId");

            builder.ToTable("WorkspacesWebPortals");
        });

        // Web user records in WorkspacesWebUser, with the same person fields as WorkspacesPoolUser
        // but a unique rule on Username.
        modelBuilder.Entity("Models.WorkspacesWebUser", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<string>("BillingContact")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("ChargeCode")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Country")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Firm")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Firstname")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Function")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("SecondaryContact")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Surname")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Username")
                .HasMaxLength(150)
                .HasColumnType("nvarchar(150)");

            builder.HasKey("Id");

            // Same filtered-unique pattern as the portal Arn: each non-NULL Username may appear
            // once, while rows with no Username are not limited.
            builder.HasIndex("Username")
                .IsUnique()
                .HasFilter("[Username] IS NOT NULL");

            builder.ToTable("WorkspacesWebUser");
        });

        // Log entries in WsmLogs. LogSource and Severity are NOT NULL ints, LineNumber is int?,
        // LogDateTime is required, and no index exists beyond the primary key.
        modelBuilder.Entity("Models.WsmLog", builder =>
        {
            builder.Property<int>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("int");

            SqlServerPropertyBuilderExtensions.UseIdentityColumn(builder.Property<int>("Id"));

            builder.Property<bool>("ActionRequired")
                .HasColumnType("bit");

            builder.Property<string>("EventBy")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("EventName")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Exception")
                .HasColumnType("nvarchar(max)");

            builder.Property<int?>("LineNumber")
                .HasColumnType("int");

            builder.Property<string>("Location")
                .HasColumnType("nvarchar(max)");

            builder.Property<DateTime>("LogDateTime")
                .HasColumnType("datetime2");

            builder.Property<int>("LogSource")
                .HasColumnType("int");

            builder.Property<string>("Message")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Method")
                .HasColumnType("nvarchar(max)");

            builder.Property<int>("Severity")
                .HasColumnType("int");

            builder.Property<string>("User")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("WorkSpace")
                .HasColumnType("nvarchar(max)");

            builder.HasKey("Id");

            builder.ToTable("WsmLogs");
        });

        // Role type stored in AspNetRoles, the table ASP.NET Core Identity uses for roles. Its
        // Guid key is created by EF Core on the client, as no IDENTITY applies.
        modelBuilder.Entity("Models.WsmRole", builder =>
        {
            builder.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uniqueidentifier");

            // As a concurrency token, ConcurrencyStamp's original value joins the WHERE clause of
            // every UPDATE and DELETE; if another writer changed the row first, zero rows match
            // and SaveChanges throws DbUpdateConcurrencyException.
            builder.Property<string>("ConcurrencyStamp")
                .IsConcurrencyToken()
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Name")
                .HasMaxLength(256)
                .HasColumnType("nvarchar(256)");

            builder.Property<string>("NormalizedName")
                .HasMaxLength(256)
                .HasColumnType("nvarchar(256)");

            builder.HasKey("Id");

            // RoleNameIndex is unique but filtered to non-NULL values, so two roles cannot share a
            // NormalizedName, while any number of roles may have none.
            builder.HasIndex("NormalizedName")
                .IsUnique()
                .HasDatabaseName("RoleNameIndex")
                .HasFilter("[NormalizedName] IS NOT NULL");

            builder.ToTable("AspNetRoles", (string)null);
        });

        // User type stored in AspNetUsers: the Identity columns plus FirstName, LastName,
        // LastLogin, ProfilePicture, TenantId, UsernameChangeLimit and samAccountName. It is the
        // principal for user claims, logins, roles, tokens and assigned directory roles, all
        // deleted with the user.
        modelBuilder.Entity("Models.WsmUser", builder =>
        {
            builder.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uniqueidentifier");

            // AccessFailedCount is a NOT NULL int starting at 0.
            builder.Property<int>("AccessFailedCount")
                .HasColumnType("int");

            builder.Property<string>("ConcurrencyStamp")
                .IsConcurrencyToken()
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("Email")
                .HasMaxLength(256)
                .HasColumnType("nvarchar(256)");

            builder.Property<bool>("EmailConfirmed")
                .HasColumnType("bit");

            builder.Property<string>("FirstName")
                .HasColumnType("nvarchar(max)");

            builder.Property<DateTime?>("LastLogin")
                .HasColumnType("datetime2");

            builder.Property<string>("LastName")
                .HasColumnType("nvarchar(max)");

            builder.Property<bool>("LockoutEnabled")
                .HasColumnType("bit");

            // LockoutEnd maps to datetimeoffset, which keeps the offset with the value, so a time
            // saved at +02:00 reads back with +02:00, unlike the datetime2 columns elsewhere.
            builder.Property<DateTimeOffset?>("LockoutEnd")
                .HasColumnType("datetimeoffset");

            builder.Property<string>("NormalizedEmail")
                .HasMaxLength(256)
                .HasColumnType("nvarchar(256)");

            builder.Property<string>("NormalizedUserName")
                .HasMaxLength(256)
                .HasColumnType("nvarchar(256)");

            builder.Property<string>("PasswordHash")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("PhoneNumber")
                .HasColumnType("nvarchar(max)");

            builder.Property<bool>("PhoneNumberConfirmed")
                .HasColumnType("bit");

            // ProfilePicture is a nullable varbinary(max) held in the user row itself, so any
            // query that loads whole WsmUser entities also reads the image bytes unless it
            // projects other columns.
            builder.Property<byte[]>("ProfilePicture")
                .HasColumnType("varbinary(max)");

            builder.Property<string>("SecurityStamp")
                .HasColumnType("nvarchar(max)");

            builder.Property<string>("TenantId")
                .HasColumnType("nvarchar(max)");

            builder.Property<bool>("TwoFactorEnabled")
                .HasColumnType("bit");

            builder.Property<string>("UserName")
                .HasMaxLength(256)
                .HasColumnType("nvarchar(256)");

            // UsernameChangeLimit is a NOT NULL int, 0 unless set.
            builder.Property<int>("UsernameChangeLimit")
                .HasColumnType("int");

            builder.Property<string>("samAccountName")
                .HasColumnType("nvarchar(max)");

            builder.HasKey("Id");

            // EmailIndex is not unique, so the database allows two users with the same
            // NormalizedEmail; only the user-name index below enforces uniqueness.
            builder.HasIndex("NormalizedEmail")
                .HasDatabaseName("EmailIndex");

            // UserNameIndex is unique but filtered to non-NULL values: each NormalizedUserName may
            // appear once, while users without one are not limited.
            builder.HasIndex("NormalizedUserName")
                .IsUnique()
                .HasDatabaseName("UserNameIndex")
                .HasFilter("[NormalizedUserName] IS NOT NULL");

            builder.ToTable("AspNetUsers", (string)null);
        });

        // Relationships start here: entities declared above are reopened by the same names to add
        // foreign keys. Each Identity table's key to its role or user is required with cascade
        // delete, so deleting a WsmRole deletes its role claims.
        modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityRoleClaim<System.Guid>", b =>
        {
            // HasOne with a null navigation name and WithMany() with none leaves no navigation on
            // either side; the relationship exists only as the RoleId constraint.
            b.HasOne("Models.WsmRole", null)
                .WithMany()
                .HasForeignKey("RoleId")
                .IsRequired()
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Required, cascading key from user claims to WsmUser, with no navigations.
        modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserClaim<System.Guid>", b =>
        {
            b.HasOne("Models.WsmUser", null)
                .WithMany()
                .HasForeignKey("UserId")
                .IsRequired()
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Deleting a user deletes the user's external login rows through this cascade.
        modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserLogin<System.Guid>", b =>
        {
            b.HasOne("Models.WsmUser", null)
                .WithMany()
                .HasForeignKey("UserId")
                .IsRequired()
                .OnDelete(DeleteBehavior.Cascade);
        });

        // The join table takes two required cascades: deleting either the role or the user removes
        // the assignment row.
        modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserRole<System.Guid>", b =>
        {
            b.HasOne("Models.WsmRole", null)
                .WithMany()
                .HasForeignKey("RoleId")
                .IsRequired()
                .OnDelete(DeleteBehavior.Cascade);

            b.HasOne("Models.WsmUser", null)
                .WithMany()
                .HasForeignKey("UserId")
                .IsRequired()
                .OnDelete(DeleteBehavior.Cascade);
        });

        // User tokens also cascade from WsmUser, so no token row outlives its user.
        modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserToken<System.Guid>", b =>
        {
            b.HasOne("Models.WsmUser", null)
                .WithMany()
                .HasForeignKey("UserId")
                .IsRequired()
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Three required, cascading foreign keys, each with a named reference navigation on this
        // entity and no collection on the principal side, so the group, user and role do not list
        // these rows.
        modelBuilder.Entity("Models.ActiveDirectoryAssignedRole", b =>
        {
            b.HasOne("Models.ActiveDirectoryGroup", "ActiveDirectoryGroup")
                .WithMany()
                .HasForeignKey("ActiveDirectoryGroupId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("Models.WsmUser", "WsmUser")
                .WithMany()
                .HasForeignKey("UserId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("Models.WsmRole", "WsmRole")
                .WithMany()
                .HasForeignKey("WsmRoleId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // Navigation registers each reference navigation named in the HasOne calls above.
            b.Navigation("ActiveDirectoryGroup");

            b.Navigation("WsmRole");

            b.Navigation("WsmUser");
        });

        modelBuilder.Entity("Models.ActiveDirectoryGroupRoleMapping", b =>
        {
            // WithMany("RoleMappings") names the collection on ActiveDirectoryGroup, so this
            // relationship has navigations on both ends; it is bound again near the end of the
            // method.
            b.HasOne("Models.ActiveDirectoryGroup", "ActiveDirectoryGroup")
                .WithMany("RoleMappings")
                .HasForeignKey("ActiveDirectoryGroupId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // The role side has no collection navigation; deleting a WsmRole still cascades to its
            // mapping rows.
            b.HasOne("Models.WsmRole", "WsmRole")
                .WithMany()
                .HasForeignKey("WsmRoleId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("ActiveDirectoryGroup");

            b.Navigation("WsmRole");
        });

        // Required cascade from AutoProvisionTag to its profile through ProfileId; the reference
        // navigation is named APProfile, and AutoProvision exposes no collection of tags.
        modelBuilder.Entity("Models.AutoProvisionTag", b =>
        {
            b.HasOne("Models.AutoProvision", "APProfile")
                .WithMany()
                .HasForeignKey("ProfileId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("APProfile");
        });

        // Required cascade from tag to workspace; WithMany("WorkspaceTags") gives
        // DirectoryWorkspace a collection of its tags, with the reference on this side named
        // WorkSpace.
        modelBuilder.Entity("Models.PortalTag", b =>
        {
            b.HasOne("Models.DirectoryWorkspace", "WorkSpace")
                .WithMany("WorkspaceTags")
                .HasForeignKey("DirectoryWorkspaceId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("WorkSpace");
        });

        // Required cascade from TagValue to TagName, with a TagName reference and no collection on
        // the name.
        modelBuilder.Entity("Models.TagValue", b =>
        {
            b.HasOne("Models.TagName", "TagName")
                .WithMany()
                .HasForeignKey("TagNameId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("TagName");
        });

        // Required cascade from TaskTag to PortalTask through TaskId, with a Task reference
        // navigation on the tag.
        modelBuilder.Entity("Models.TaskTag", b =>
        {
            b.HasOne("Models.PortalTask", "Task")
                .WithMany()
                .HasForeignKey("TaskId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Task");
        });

        // Optional relationship with no OnDelete, so EF Core's default ClientSetNull applies: the
        // database constraint takes no action, EF sets TenantId to NULL on options it has loaded,
        // and deleting a tenant still referenced by options that were not loaded fails.
        modelBuilder.Entity("Models.TenantConfigOption", b =>
        {
            b.HasOne("Models.Tenant", "Tenant")
                .WithMany("ConfigOptions")
                .HasForeignKey("TenantId");

            b.Navigation("Tenant");
        });

        // Required cascade from history rows to WorkSpacePool through the int PoolId, with a Pool
        // reference and no collection on the pool.
        modelBuilder.Entity("Models.WorkSpacePoolHistory", b =>
        {
            b.HasOne("Models.WorkSpacePool", "Pool")
                .WithMany()
                .HasForeignKey("PoolId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Pool");
        });

        // Sessions take a required, cascading link to their pool, listed in its Sessions
        // collection, and an optional link to a price.
        modelBuilder.Entity("Models.WorkspacePoolSessionInfo", b =>
        {
            b.HasOne("Models.WorkSpacePool", "Pool")
                .WithMany("Sessions")
                .HasForeignKey("PoolId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // Optional with the default ClientSetNull: deleting a WorkSpacePrice clears
            // WorkspacePriceId on session rows EF has loaded, while session rows not loaded block
            // the delete at the database.
            b.HasOne("Models.WorkSpacePrice", "Price")
                .WithMany()
                .HasForeignKey("WorkspacePriceId");

            b.Navigation("Pool");

            b.Navigation("Price");
        });

        // Both links from a log row are optional with ClientSetNull, so a portal or web user
        // referenced by unloaded log rows cannot be deleted, while loaded rows have their key set
        // to NULL.
        modelBuilder.Entity("Models.WorkspacesWebLog", b =>
        {
            b.HasOne("Models.WorkspacesWebPortal", "Portal")
                .WithMany()
                .HasForeignKey("PortalId");

            b.HasOne("Models.WorkspacesWebUser", "User")
                .WithMany()
                .HasForeignKey("PortalUserId");

            b.Navigation("Portal");

            b.Navigation("User");
        });

        // Optional link from a portal to its instance price; the same ClientSetNull rule applies
        // when a price still referenced by a portal is deleted.
        modelBuilder.Entity("Models.WorkspacesWebPortal", b =>
        {
            b.HasOne("Models.WorkspacesWebInstancePrice", "Price")
                .WithMany()
                .HasForeignKey("InstancePriceId");

            b.Navigation("Price");
        });

        // The remaining blocks bind collection navigations on principal types, after both ends of
        // each relationship exist; this one exposes the group's RoleMappings.
        modelBuilder.Entity("Models.ActiveDirectoryGroup", b =>
        {
            b.Navigation("RoleMappings");
        });

        // Binds WorkspaceTags, the workspace's collection of PortalTag rows.
        modelBuilder.Entity("Models.DirectoryWorkspace", b =>
        {
            b.Navigation("WorkspaceTags");
        });

        // Binds ConfigOptions, the tenant's collection of TenantConfigOption rows.
        modelBuilder.Entity("Models.Tenant", b =>
        {
            b.Navigation("ConfigOptions");
        });

        // Binds Sessions, the pool's collection of session rows; history rows have no collection
        // on the pool.
        modelBuilder.Entity("Models.WorkSpacePool", b =>
        {
            b.Navigation("Sessions");
        });
    }
}
