/*
 * Defines the Entity Framework Core context for the whole application. It is an ASP.NET Core
 * Identity store keyed by Guid, using the user type WsmUser and the role type WsmRole, and it also
 * stores Data Protection keys. It exposes one DbSet per stored entity type. OnModelCreating runs
 * the Identity base configuration first, then adds indexes, the post-provisioning profile
 * relationships, keyless query-result types and separate configuration classes. The database
 * provider chosen in the options changes the model: on SQL Server two geography computed columns
 * are added, and on any other provider the SQL Server column types, collations, bracketed
 * check-constraint names and UTC clock defaults are rewritten. EF Core caches the built model per
 * context type by default, so the provider of the first context instance fixes the model for the
 * process.
 */
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Models.ApplicationUsage;
using Models.AnomalyDetection;
using Models.ApplicationCrashes;


namespace Models.Context
{
    /// <summary>
    /// The Identity base adds the user, role, claim, login and token tables with Guid keys, and
    /// IDataProtectionKeyContext requires the DataProtectionKeys set below so ASP.NET Core Data
    /// Protection can keep its key ring in this database.
    /// </summary>
    public class WsmContext : IdentityDbContext<WsmUser, WsmRole, Guid>, IDataProtectionKeyContext
    {
        /// <summary>
        /// The options carry the provider and connection, and the provider is what
        /// Database.IsSqlServer() tests later in OnModelCreating.
        /// </summary>
        public WsmContext(DbContextOptions<WsmContext> options) : base(options)
        {
        }

        #region "DbSets"


        /// <summary>
        /// DbContext finds every DbSet property with a public getter and adds its entity type to
        /// the model, and it assigns a set instance to each property that has a setter when the
        /// context is constructed.
        /// </summary>
        public DbSet<ActiveDirectoryAssignedRole> AdAssignRoles { get; set; }
        public DbSet<ActiveDirectoryGroup> AdGroups { get; set; }
        public DbSet<ActiveDirectoryGroupRoleMapping> AdGroupRoleMappings { get; set; }
        public DbSet<WorkspaceActivity> Activities { get; set; }
        public DbSet<AnomalyMetricAggregated> AnomalyMetricAggregates { get; set; }
        public DbSet<AppGroupUser> AppGroupUsers { get; set; }
        public DbSet<AppStreamApp> AppStreamApps { get; set; }
        public DbSet<AppStreamPrice> AppStreamPricing { get; set; }
        public DbSet<AppStreamSession> AppStreamSessions { get; set; }
        public DbSet<AppStreamFleetProgram> AppStreamFleetPrograms { get; set; }
        public DbSet<AutoProvision> AutoProvision { get; set; }
        public DbSet<AutoProvisionDirectory> AutoProvisionDirectories { get; set; }
        public DbSet<AutoProvisionTag> AutoProvisionTags { get; set; }
        public DbSet<AvailableApp> AvailableApps { get; set; }
        public DbSet<AWSAccount> AWSAccounts { get; set; }
        public DbSet<BundleFilter> BundleFilters { get; set; }
        public DbSet<Bundle> Bundles { get; set; }
        public DbSet<CloudWatchMetric> CloudWatchMetrics { get; set; }

        public DbSet<ComputeAlert> ComputeAlerts { get; set; }
        public DbSet<CostSummary> CostSummaries { get; set; }
        public DbSet<CostSummaryLine> CostSummaryLines { get; set; }
        public DbSet<CustomSettings> CustomSettings { get; set; }
        public DbSet<CustomPassword> CustomPasswords { get; set; }
        public DbSet<DataProtectionKey> DataProtectionKeys { get; set; }
        public DbSet<Directory> Directories { get; set; }
        public DbSet<DirectoryAccount> DirectoryAccounts { get; set; }
        public DbSet<DirectoryWorkspace> DirectoryWorkspaces { get; set; }
        public DbSet<Ec2Instance> Ec2Instances { get; set; }
        public DbSet<Ec2InstanceTag> Ec2InstanceTags { get; set; }
        public DbSet<Ec2InstanceType> Ec2InstanceTypes { get; set; }
        public DbSet<Ec2Schedule> Ec2Schedules { get; set; }
        public DbSet<Ec2ScheduleType> Ec2ScheduleTypes { get; set; }
        public DbSet<EmailTemplate> EmailTemplates { get; set; }
        public DbSet<EmailReminder> EmailReminders { get; set; }
        public DbSet<EventLog> EventLogs { get; set; }
        public DbSet<Fleet> Fleets { get; set; }
        public DbSet<FleetUsage> FleetUsage { get; set; }
        public DbSet<Hours> Hours { get; set; }
        public DbSet<Image> Images { get; set; }
        public DbSet<IpLocationCache> LocationCaches { get; set; }
        public DbSet<DorlafenHours> DorlafenHours { get; set; }
        public DbSet<PortalConfiguration> PortalConfiguration { get; set; }
        public DbSet<PortalTask> PortalTasks { get; set; }
        public DbSet<RateExceededLog> RateExceededLogs { get; set; }
        public DbSet<RebootLog> RebootLogs { get; set; }
        public DbSet<RebootRequestAudit> RebootRequestAudits { get; set; }
        public DbSet<Region> Regions { get; set; }
        public DbSet<ServiceQuota> ServiceQuotas { get; set; }
        public DbSet<ServiceQuotaMetric> ServiceQuotaMetrics { get; set; }
        public DbSet<Session> Sessions { get; set; }
        public DbSet<Stat> Stats { get; set; }
        public DbSet<PortalTag> Tags { get; set; }
        public DbSet<TagName> TagNames { get; set; }
        public DbSet<TagValue> TagValues { get; set; }
        public DbSet<TaskTag> TaskTags { get; set; }
        public DbSet<Tenant> Tenants { get; set; }
        public DbSet<WorkspaceCharge> WorkspaceCharges { get; set; }
        public DbSet<WorkSpacePool> WorkspacePools { get; set; }
        public DbSet<WorkSpacePoolHistory> WorkspacePoolHistory { get; set; }
        public DbSet<WorkSpacePoolTag> WorkspacePoolTags { get; set; }
        public DbSet<WorkSpaceProcess> WorkspaceProcesses { get; set; }
        public DbSet<WorkspacePoolSessionInfo> WorkspacesPoolSessions { get; set; }
        public DbSet<WorkspacePoolSessionPeak> WorkspacesPoolSessionPeakCount { get; set; }
        public DbSet<WorkspacesPoolUser> WorkspacesPoolUser { get; set; }
        public DbSet<WorkSpacePrice> WorkSpacePricing { get; set; }
        public DbSet<WorkspaceProvisionLog> WorkspaceProvisionLogs { get; set; }
        public DbSet<WorkspaceStartupMetric> WorkspaceStartupMetrics { get; set; }
        public DbSet<WorkspacesWebConfiguration> WorkspacesWebConfigurations { get; set; }
        public DbSet<WorkspacesWebInstancePrice> WorkspacesWebInstancePrices { get; set; }
        public DbSet<WorkspacesWebLog> WorkspacesWebLogs { get; set; }
        public DbSet<WorkspacesWebPortal> WorkspacesWebPortals { get; set; }
        public DbSet<WorkspacesWebUser> WorkspacesWebUser { get; set; }
        public DbSet<WsmLog> WsmLogs { get; set; }
        public DbSet<UserTileConfiguration> UserTileConfigurations { get; set; }
        public DbSet<UserWorkspaceColumnConfiguration> UserWorkspaceColumnConfigurations { get; set; }
        public DbSet<DirectorySchedule> DirectorySchedules { get; set; }
        public DbSet<WorkspaceSchedule> WorkspaceSchedules { get; set; }
        public DbSet<ScheduleRule> ScheduleRules { get; set; }
        public DbSet<WorkspaceExecutionLog> WorkspaceExecutionLogs { get; set; }
        public DbSet<WorkSpacesStartSchedule> WorkSpacesStartSchedules { get; set; }
        /// <summary>
        /// These getter-only properties have no setter for DbContext to fill, so each access calls
        /// Set&lt;T&gt;(), which returns the context's set for that entity type; the type is still
        /// discovered and mapped like the others.
        /// </summary>
        public DbSet<Models.AnomalyDetection.WorkspaceStatsAgg15> WorkspaceStatsAgg15 { get => Set<Models.AnomalyDetection.WorkspaceStatsAgg15>(); }
        public DbSet<Models.AnomalyDetection.WorkspaceBaseline> WorkspaceBaselines { get => Set<Models.AnomalyDetection.WorkspaceBaseline>(); }
        public DbSet<Models.AnomalyDetection.CohortBand> CohortBands { get => Set<Models.AnomalyDetection.CohortBand>(); }
        public DbSet<Models.AnomalyDetection.AnomalyAlert> AnomalyAlerts => Set<Models.AnomalyDetection.AnomalyAlert>();
        public DbSet<Models.AnomalyDetection.AnomalySuppressor> AnomalySuppressors => Set<Models.AnomalyDetection.AnomalySuppressor>();
        public DbSet<WorkspaceLatency> WorkspaceLatencys => Set<WorkspaceLatency>();
        public DbSet<Models.AnomalyDetection.ChatBotDialogue> ChatBotDialogues => Set<AnomalyDetection.ChatBotDialogue>();
        public DbSet<PostProvisioningPackage> PostProvisioningPackages => Set<PostProvisioningPackage>();
        /// <summary>
        /// The default! initializer only silences nullable warnings, because DbContext replaces the
        /// value with a real set during construction.
        /// </summary>
        public DbSet<PostProvisioningDeploymentRun> PostProvisioningDeploymentRuns { get; set; } = default!;


        public DbSet<PostProvisioningDeploymentCommand> PostProvisioningDeploymentCommands { get; set; } = default!;

        public DbSet<PostProvisioningProfile> PostProvisioningProfiles { get; set; } = default!;
        public DbSet<PostProvisioningProfilePackage> PostProvisioningProfilePackages { get; set; } = default!;

        public DbSet<ApplicationUsageRunDay> ApplicationUsageRunDays => Set<ApplicationUsageRunDay>();
        public DbSet<ApplicationUsageRunProcess> ApplicationUsageRunProcesses => Set<ApplicationUsageRunProcess>();
        public DbSet<ApplicationCrashRecord> ApplicationCrashes => Set<ApplicationCrashRecord>();
        public DbSet<ApplicationSessionHealth> ApplicationSessionHealth => Set<ApplicationSessionHealth>();

        #endregion
        #region "Ondel model configure"
        /// <summary>
        /// Each entity gets its indexes here, and an entity configured in more than one place, such
        /// as WsmLog, collects all of them.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The base call has to come first so the Identity tables are configured before
            // anything below adds to or rewrites the model.
            base.OnModelCreating(modelBuilder);
            // A plain non-unique index on InstanceId, so many alerts may share one instance.
            modelBuilder.Entity<AnomalyAlert>()
                .HasIndex(k => new { k.InstanceId })
                .HasDatabaseName("IX_AnomalyAlert_InstanceId")
                .IsUnique(false);
           
            // IsClustered(false) is a SQL Server index annotation, so it only affects the index
            // that SQL Server builds.
            modelBuilder.Entity<AnomalyMetricAggregated>()
                .HasIndex(x => x.CreatedUtc)
                .HasDatabaseName("IX_AnomalyMetricAggregated_CreatedUtc")
                .IsClustered(false);

            modelBuilder.Entity<AnomalyMetricAggregated>()
                .HasIndex(x => x.InstanceId)
                .HasDatabaseName("IX_AnomalyMetricAggregated_InstanceId")
                .IsClustered(false);

            // The indexes named "_Purge" lead on a timestamp with Id second, so rows can be read
            // in time order with Id as a stable tiebreaker between equal timestamps.
            modelBuilder.Entity<AnomalyMetricAggregated>()
                .HasIndex(k => new { k.CreatedUtc, k.Id })
                .HasDatabaseName("IX_AnomalyMetricAggregated_Purge")
                .IsUnique(false);

            // INCLUDE columns make this a covering index, so a lookup by instance, metric and
            // window start can return every listed value without reading the table.
            modelBuilder.Entity<AnomalyMetricAggregated>()
                .HasIndex(x => new { x.InstanceId, x.MetricName, x.WindowStartUtc }) // logical key
                .HasDatabaseName("IX_AnomalyMetricAggregated_Instance_Metric_WindowStartUtc")
                .IncludeProperties(x => new
                {
                    x.Id,
                    x.CreatedUtc,
                    x.Delta,
                    x.ExtraJson,
                    x.Max,
                    x.Min,
                    x.P50,
                    x.P90,
                    x.P95,
                    x.P99,
                    x.SampleCount,
                    x.Sum,
                    x.Unit
                });

            // Unlike most purge indexes, this one has only the timestamp and no Id column.
            modelBuilder.Entity<CohortBand>()
                .HasIndex(k => new { k.UpdatedUtc })
                .HasDatabaseName("IX_CohortBand_Purge")
                .IsUnique(false);

            modelBuilder.Entity<ComputeAlert>()
                .HasIndex(k => new { k.AlertTime, k.Id })
                .HasDatabaseName("IX_ComputeAlert_Purge")
                .IsUnique(false);

            // These are three separate single-column indexes with names chosen by EF, not one
            // composite index.
            modelBuilder.Entity<DirectoryWorkspace>()
                .HasIndex(k => k.WorkSpId);
            modelBuilder.Entity<DirectoryWorkspace>()
                .HasIndex(k => k.Username);
            modelBuilder.Entity<DirectoryWorkspace>()
                .HasIndex(k => k.ComputerName); 

            // Directory and workspace ids together, non-unique, so an hours row per fetch can
            // repeat the same pair.
            modelBuilder.Entity<Hours>()
              .HasIndex(p => new { p.WorkSpaceDirectoryId, p.WorkspaceID })
             .IsUnique(false);

            // Covering index for reads filtered by directory and fetch date that need only the
            // included columns.
            modelBuilder.Entity<Hours>()
              .HasIndex(x => new { x.Directory, x.DateFetched })
              .HasDatabaseName("IX_Hours_Directory_DateFetched")
              .IncludeProperties(x => new
              {
                  x.WorkspaceID,
                  x.AccountId,
                  x.BillableHours,
                  x.WorkSpaceDirectoryId
              });

            // Same non-unique composite index as the one on Hours.
            modelBuilder.Entity<DorlafenHours>()
             .HasIndex(p => new { p.WorkSpaceDirectoryId, p.WorkspaceID })
            .IsUnique(false);

            // Same "_Purge" pattern: timestamp first, Id second, non-unique.
            modelBuilder.Entity<RateExceededLog>()
                .HasIndex(k => new { k.TimeStamp, k.Id })
                .HasDatabaseName("IX_RateExceededLog_Purge")
                .IsUnique(false);

            modelBuilder.Entity<Stat>()
                 .HasIndex(k => new { k.Updatetime, k.id })
                 .HasDatabaseName("IX_Stats_Purge")
                 .IsUnique(false);

            modelBuilder.Entity<WorkspaceBaseline>()
                .HasIndex(k => new { k.UpdatedUtc })
                .HasDatabaseName("IX_WorkspaceBaseline_Purge")
                .IsUnique(false);

            // Non-clustered purge index on TimestampUtc and Id.
            modelBuilder.Entity<WorkspaceLatency>()
                .HasIndex(k => new { k.TimestampUtc, k.Id })
                .HasDatabaseName("IX_WorkSpaceLatency_Purge")
                .IsClustered(false);

            // Latency can be looked up by WorkspaceId or by InstanceId; both indexes order by time
            // and carry AverageLatencyMs, so a time-range average needs only the index.
            modelBuilder.Entity<WorkspaceLatency>()
                .HasIndex(x => new { x.WorkspaceId, x.TimestampUtc })
                .HasDatabaseName("IX_WorkspaceLatencys_WorkspaceId_TimestampUtc")
                .IncludeProperties(x => new { x.AverageLatencyMs })
                .IsClustered(false);

            modelBuilder.Entity<WorkspaceLatency>()
                .HasIndex(x => new { x.InstanceId, x.TimestampUtc })
                .HasDatabaseName("IX_WorkspaceLatency_InstanceId_TimestampUtc")
                .IncludeProperties(x => new { x.AverageLatencyMs })
                .IsClustered(false);

            // Compute type first, then date, so rows of one compute type can be range-scanned by
            // CreatedDate.
            modelBuilder.Entity<WorkSpaceProcess>()
             .HasIndex(k => new { k.ComputeTypeName, k.CreatedDate })
             .IsUnique(false);

            modelBuilder.Entity<WorkSpaceProcess>()
                .HasIndex(k => new { k.CreatedDate, k.Id })
                .HasDatabaseName("IX_WorkSpaceProcess_Purge")
                .IsUnique(false);

            modelBuilder.Entity<WorkspaceStartupMetric>()
                .HasIndex(k => new { k.BaselineUtc, k.Id })
                .HasDatabaseName("IX_WorkspaceStartupMetric_Purge")
                .IsUnique(false);

            modelBuilder.Entity<WorkspaceStatsAgg15>()
                .HasIndex(k => new { k.CreatedUtc, k.Id })
                .HasDatabaseName("IX_WorkspaceStatsAgg15_Purge")
                .IsUnique(false);

            // Index with an EF-generated name on the bucket file identifier plus Id.
            modelBuilder.Entity<WorkspacesWebLog>()
                .HasIndex(k => new { k.BucketFileIdentifier, k.Id });

            modelBuilder.Entity<WorkspacesWebLog>()
                .HasIndex(k => new { k.Timestamp, k.Id })
                .HasDatabaseName("IX_WorkspacesWebLog_Purge")
                .IsUnique(false);

            // Unique, so saving a second portal with an existing Arn fails at SaveChanges with a
            // database error.
            modelBuilder.Entity<WorkspacesWebPortal>()
              .HasIndex(e => e.Arn)
              .IsUnique();

            // Unique, so each username appears at most once among these users.
            modelBuilder.Entity<WorkspacesWebUser>()
              .HasIndex(e => e.Username) 
              .IsUnique();

            // Purge index ordered by log time, then Id.
            modelBuilder.Entity<WsmLog>()
                .HasIndex(k => new { k.LogDateTime, k.Id })
                .HasDatabaseName("IX_WsmLogs_Purge")
                .IsUnique(false);



            // Persisted computed geography column for IpLocationCache.GeoPoint (T-SQL, so SQL
            // Server only)
            if (Database.IsSqlServer())
            modelBuilder.Entity<IpLocationCache>()
                .Property(x => x.GeoPoint)
                .HasColumnType("geography")
                .HasComputedColumnSql("CASE WHEN Latitude IS NULL OR Longitude IS NULL THEN NULL ELSE geography::Point(Latitude, Longitude, 4326) END", stored: true);


            // Name is required with at most 200 characters; the AccountId and Name index is
            // non-unique, so two profiles in one account may share a name.
            modelBuilder.Entity<PostProvisioningProfile>(b =>
            {
                b.HasKey(x => x.Id);
                b.Property(x => x.Name).HasMaxLength(200).IsRequired();
                b.HasIndex(x => new { x.AccountId, x.Name }).IsUnique(false);

                // Deleting a profile also deletes its profile-package link rows through the
                // cascade.
                b.HasMany(x => x.ProfilePackages)
                    .WithOne(x => x.Profile)
                    .HasForeignKey(x => x.ProfileId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // Link rows order a profile's packages by SortOrder; that index is not unique, so two
            // rows of one profile may share a sort position.
            modelBuilder.Entity<PostProvisioningProfilePackage>(b =>
            {
                b.HasKey(x => x.Id);
                b.HasIndex(x => new { x.ProfileId, x.SortOrder });

                // WithMany() gives the package no collection back to its links, and Restrict
                // blocks deleting a package while any link row still points at it.
                b.HasOne(x => x.Package)
                    .WithMany()
                    .HasForeignKey(x => x.PackageId)
                    .OnDelete(DeleteBehavior.Restrict);
            });

            // Same stored geography column as IpLocationCache: NULL when either coordinate is
            // missing, otherwise a point in SRID 4326, the WGS 84 system.
            if (Database.IsSqlServer())
            modelBuilder.Entity<Region>()
                .Property(x => x.GeoPoint)
                .HasColumnType("geography")
                .HasComputedColumnSql("CASE WHEN Latitude IS NULL OR Longitude IS NULL THEN NULL ELSE geography::Point(Latitude, Longitude, 4326) END", stored: true);

            // Unique, so at most one metric row exists per account, region and compute type;
            // inserting a duplicate fails at SaveChanges.
            modelBuilder.Entity<ServiceQuotaMetric>()
                .HasIndex(x => new { x.Account, x.Region, x.ComputeType })
                .IsUnique(true);


            // A second WsmLog index, for finding entries by fingerprint and when they were last
            // seen.
            modelBuilder.Entity<WsmLog>()
             .HasIndex(x => new { x.Fingerprint, x.LastSeenUtc })
             .IsUnique(false);

            // With no key and no table or view, rows of this type are only read through raw SQL
            // queries, and EF does not track them as entities.
            modelBuilder.Entity<Models.Dto.ProcessReportCpuQueryResult>(entity =>
            {
                // Keyless entity so EF Core will not try to create a table.
                entity.HasNoKey();
                entity.ToView(null);
            });

            // Same keyless, unmapped setup for the memory report result.
            modelBuilder.Entity<Models.Dto.ProcessReportMemQueryResult>(entity =>
            {
                entity.HasNoKey();
                entity.ToView(null);
            });

            // These configuration classes run before the provider block below, so the column types
            // and check constraints they set can still be rewritten there for another database.
            modelBuilder.ApplyConfiguration(new ApplicationUsageRunDayConfiguration());
            modelBuilder.ApplyConfiguration(new ApplicationUsageRunProcessConfiguration());

            // Column types above are SQL Server's (nvarchar(max), tinyint, datetime2(3) …); on another
            // database its provider chooses each property's type and collation, and the UTC clock
            // default and the check constraints' [bracketed] names are put in PostgreSQL's words.
            if (!Database.IsSqlServer())
            {
                // ToList copies the constraints first because removing and adding constraints
                // while enumerating the live model would change the sequence being read. For
                // example, SQL "[Sum] >= 0" becomes "\"Sum\" >= 0"; every bracket in the SQL is
                // replaced, including any inside string literals.
                foreach (var check in modelBuilder.Model.GetEntityTypes().SelectMany(x => x.GetCheckConstraints()).ToList())
                {
                    // The constraint is removed and added again under the same model name,
                    // carrying the rewritten SQL.
                    check.EntityType.RemoveCheckConstraint(check.ModelName);
                    check.EntityType.AddCheckConstraint(check.ModelName, check.Sql.Replace('[', '"').Replace(']', '"'));
                }
                // This walks every property of every entity type, including the Identity tables
                // from the base call.
                foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(x => x.GetProperties()))
                {
                    // Clearing the column type and collation leaves each property's store type and
                    // collation to the active provider's own mapping for its CLR type.
                    property.SetColumnType(null);
                    property.SetCollation(null);
                    // The comparison is an exact string match, so only a default written exactly
                    // as "SYSUTCDATETIME()" is rewritten; a parenthesised or lower-case form stays
                    // unchanged.
                    if (property.GetDefaultValueSql() == "SYSUTCDATETIME()")
                        property.SetDefaultValueSql("(now() at time zone 'utc')");
                }
            }
        }
        #endregion
    }
}
