/*
 * Migration for WsmContext that switches the Identity key columns (AspNetUsers.Id, AspNetRoles.Id
 * and every UserId and RoleId that refers to them) from nvarchar(450) to uniqueidentifier, and
 * removes the PortalRoles and PortalUserRoles tables. Up does this with raw SQL in a fixed order:
 * it drops the portal tables, then every foreign key, primary key and secondary index on the
 * affected columns. It then changes the column types and rebuilds keys, foreign keys and indexes.
 * Down repeats the same order back to nvarchar(450) and recreates both portal tables. EF Core runs
 * Up when the migration is applied and Down when the database is rolled back past it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20250327144229_added-wsm-role")]
    public partial class addedwsmrole : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // PortalUserRoles goes first because it holds foreign keys to PortalRoles and to
            // AspNetUsers.Id, as Down recreates them. Removing it clears a reference that would
            // otherwise block the Id type change below, and it lets PortalRoles be dropped without
            // a constraint error.
            migrationBuilder.DropTable(
                name: "PortalUserRoles");

            // Nothing references PortalRoles once PortalUserRoles is gone, so it can be dropped
            // here; any role rows it held are lost.
            migrationBuilder.DropTable(
                name: "PortalRoles");

            // Foreign keys come off before any primary key. SQL Server refuses to drop a primary
            // key that a foreign key still references, and it refuses to change the type of a
            // column that a constraint depends on.
            migrationBuilder.Sql("ALTER TABLE AspNetUserTokens DROP CONSTRAINT FK_AspNetUserTokens_AspNetUsers_UserId");
            
            migrationBuilder.Sql("ALTER TABLE AspNetUserLogins DROP CONSTRAINT FK_AspNetUserLogins_AspNetUsers_UserId");
            
            migrationBuilder.Sql("ALTER TABLE AspNetUserClaims DROP CONSTRAINT FK_AspNetUserClaims_AspNetUsers_UserId");
            
            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles DROP CONSTRAINT FK_AspNetUserRoles_AspNetUsers_UserId");
            
            // The role-side foreign keys are dropped as well, because AspNetRoles.Id and both
            // RoleId columns change type together with the user columns.
            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles DROP CONSTRAINT FK_AspNetUserRoles_AspNetRoles_RoleId");
            
            migrationBuilder.Sql("ALTER TABLE AspNetRoleClaims DROP CONSTRAINT FK_AspNetRoleClaims_AspNetRoles_RoleId");
            
            // Primary keys are dropped only for tables whose key includes a column being retyped,
            // or that is being rebuilt with it; AspNetUserClaims and AspNetRoleClaims keep theirs
            // and lose only a foreign key and an index.
            migrationBuilder.Sql("ALTER TABLE AspNetUserTokens DROP CONSTRAINT PK_AspNetUserTokens");

            migrationBuilder.Sql("ALTER TABLE AspNetUserLogins DROP CONSTRAINT PK_AspNetUserLogins");

            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles DROP CONSTRAINT PK_AspNetUserRoles");

            migrationBuilder.Sql("ALTER TABLE AspNetUsers DROP CONSTRAINT PK_AspNetUsers");

            migrationBuilder.Sql("ALTER TABLE AspNetRoles DROP CONSTRAINT PK_AspNetRoles");
            
            // Secondary indexes on the retyped columns must also go, or ALTER COLUMN fails with a
            // dependency error. AspNetUserTokens and AspNetUserRoles have no separate UserId index
            // because UserId leads their composite primary keys.
            migrationBuilder.Sql("DROP INDEX IX_AspNetUserLogins_UserId ON AspNetUserLogins");

            migrationBuilder.Sql("DROP INDEX IX_AspNetUserClaims_UserId ON AspNetUserClaims");

            migrationBuilder.Sql("DROP INDEX IX_AspNetUserRoles_RoleId ON AspNetUserRoles");

            migrationBuilder.Sql("DROP INDEX IX_AspNetRoleClaims_RoleId ON AspNetRoleClaims");
            
            // With no constraint or index left on them, the key columns are converted in place.
            // SQL Server parses each nvarchar value as a GUID, so any value that is not GUID text
            // makes the statement fail. Every existing Id and reference must therefore already
            // hold GUID text.
            migrationBuilder.Sql("ALTER TABLE AspNetUsers ALTER COLUMN Id UNIQUEIDENTIFIER NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetRoles ALTER COLUMN Id UNIQUEIDENTIFIER NOT NULL");
            
            // Referencing columns get the same type as their principals so the foreign keys added
            // below compare like types. A reference keeps its match because identical text on both
            // sides parses to the same GUID.
            migrationBuilder.Sql("ALTER TABLE AspNetUserTokens ALTER COLUMN UserId UNIQUEIDENTIFIER NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetUserLogins ALTER COLUMN UserId UNIQUEIDENTIFIER NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetUserClaims ALTER COLUMN UserId UNIQUEIDENTIFIER NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles ALTER COLUMN UserId UNIQUEIDENTIFIER NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles ALTER COLUMN RoleId UNIQUEIDENTIFIER NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetRoleClaims ALTER COLUMN RoleId UNIQUEIDENTIFIER NOT NULL");
            
            // Principal keys are rebuilt before the foreign keys that point at them, since a
            // foreign key needs a primary or unique key on the referenced column.
            migrationBuilder.Sql("ALTER TABLE AspNetUsers ADD CONSTRAINT PK_AspNetUsers PRIMARY KEY (Id)");

            migrationBuilder.Sql("ALTER TABLE AspNetRoles ADD CONSTRAINT PK_AspNetRoles PRIMARY KEY (Id)");
            
            // The composite keys keep the same column lists as before, now over uniqueidentifier
            // columns.
            migrationBuilder.Sql("ALTER TABLE AspNetUserTokens ADD CONSTRAINT PK_AspNetUserTokens PRIMARY KEY (UserId, LoginProvider, Name)");

            migrationBuilder.Sql("ALTER TABLE AspNetUserLogins ADD CONSTRAINT PK_AspNetUserLogins PRIMARY KEY (LoginProvider, ProviderKey)");

            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles ADD CONSTRAINT PK_AspNetUserRoles PRIMARY KEY (UserId, RoleId)");
            
            // User-side foreign keys return with ON DELETE CASCADE, so deleting an AspNetUsers row
            // also removes its tokens, logins, claims and role links.
            migrationBuilder.Sql("ALTER TABLE AspNetUserTokens ADD CONSTRAINT FK_AspNetUserTokens_AspNetUsers_UserId FOREIGN KEY (UserId) REFERENCES AspNetUsers(Id) ON DELETE CASCADE");

            migrationBuilder.Sql("ALTER TABLE AspNetUserLogins ADD CONSTRAINT FK_AspNetUserLogins_AspNetUsers_UserId FOREIGN KEY (UserId) REFERENCES AspNetUsers(Id) ON DELETE CASCADE");

            migrationBuilder.Sql("ALTER TABLE AspNetUserClaims ADD CONSTRAINT FK_AspNetUserClaims_AspNetUsers_UserId FOREIGN KEY (UserId) REFERENCES AspNetUsers(Id) ON DELETE CASCADE");

            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles ADD CONSTRAINT FK_AspNetUserRoles_AspNetUsers_UserId FOREIGN KEY (UserId) REFERENCES AspNetUsers(Id) ON DELETE CASCADE");

            // Both role-side foreign keys are created without an ON DELETE clause, so SQL Server's
            // default NO ACTION applies. Deleting an AspNetRoles row that still has
            // AspNetUserRoles or AspNetRoleClaims rows is therefore rejected rather than cascaded.
            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles ADD CONSTRAINT FK_AspNetUserRoles_AspNetRoles_RoleId FOREIGN KEY (RoleId) REFERENCES AspNetRoles(Id)");

            migrationBuilder.Sql("ALTER TABLE AspNetRoleClaims ADD CONSTRAINT FK_AspNetRoleClaims_AspNetRoles_RoleId FOREIGN KEY (RoleId) REFERENCES AspNetRoles(Id)");
            
            // Indexes are recreated last, on the new column types, mirroring the four dropped
            // above so lookups by UserId and RoleId stay indexed.
            migrationBuilder.Sql("CREATE INDEX IX_AspNetUserLogins_UserId ON AspNetUserLogins(UserId)");
            
            migrationBuilder.Sql("CREATE INDEX IX_AspNetUserClaims_UserId ON AspNetUserClaims(UserId)");
            
            migrationBuilder.Sql("CREATE INDEX IX_AspNetUserRoles_RoleId ON AspNetUserRoles(RoleId)");
            
            migrationBuilder.Sql("CREATE INDEX IX_AspNetRoleClaims_RoleId ON AspNetRoleClaims(RoleId)");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up: keys and indexes on the Identity tables go first, the key columns turn back
            // into nvarchar(450), then keys, foreign keys and indexes are rebuilt as InitialCreate made
            // them. Every existing Guid converts to its text form.

            migrationBuilder.Sql("ALTER TABLE AspNetUserTokens DROP CONSTRAINT FK_AspNetUserTokens_AspNetUsers_UserId");

            migrationBuilder.Sql("ALTER TABLE AspNetUserLogins DROP CONSTRAINT FK_AspNetUserLogins_AspNetUsers_UserId");

            migrationBuilder.Sql("ALTER TABLE AspNetUserClaims DROP CONSTRAINT FK_AspNetUserClaims_AspNetUsers_UserId");

            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles DROP CONSTRAINT FK_AspNetUserRoles_AspNetUsers_UserId");

            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles DROP CONSTRAINT FK_AspNetUserRoles_AspNetRoles_RoleId");

            migrationBuilder.Sql("ALTER TABLE AspNetRoleClaims DROP CONSTRAINT FK_AspNetRoleClaims_AspNetRoles_RoleId");

            // The same dependency rules as in Up apply here: every foreign key must be gone before
            // these primary keys can be dropped.
            migrationBuilder.Sql("ALTER TABLE AspNetUserTokens DROP CONSTRAINT PK_AspNetUserTokens");

            migrationBuilder.Sql("ALTER TABLE AspNetUserLogins DROP CONSTRAINT PK_AspNetUserLogins");

            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles DROP CONSTRAINT PK_AspNetUserRoles");

            migrationBuilder.Sql("ALTER TABLE AspNetUsers DROP CONSTRAINT PK_AspNetUsers");

            migrationBuilder.Sql("ALTER TABLE AspNetRoles DROP CONSTRAINT PK_AspNetRoles");

            // These indexes have to be removed before the ALTER COLUMN statements below, just as
            // in Up.
            migrationBuilder.Sql("DROP INDEX IX_AspNetUserLogins_UserId ON AspNetUserLogins");

            migrationBuilder.Sql("DROP INDEX IX_AspNetUserClaims_UserId ON AspNetUserClaims");

            migrationBuilder.Sql("DROP INDEX IX_AspNetUserRoles_RoleId ON AspNetUserRoles");

            migrationBuilder.Sql("DROP INDEX IX_AspNetRoleClaims_RoleId ON AspNetRoleClaims");

            // Converting back yields each GUID's 36-character hyphenated text, well under the 450
            // limit, so no value is truncated.
            migrationBuilder.Sql("ALTER TABLE AspNetUsers ALTER COLUMN Id NVARCHAR(450) NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetRoles ALTER COLUMN Id NVARCHAR(450) NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetUserTokens ALTER COLUMN UserId NVARCHAR(450) NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetUserLogins ALTER COLUMN UserId NVARCHAR(450) NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetUserClaims ALTER COLUMN UserId NVARCHAR(450) NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles ALTER COLUMN UserId NVARCHAR(450) NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles ALTER COLUMN RoleId NVARCHAR(450) NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetRoleClaims ALTER COLUMN RoleId NVARCHAR(450) NOT NULL");

            // Principal keys are rebuilt first so the foreign keys below have a key to reference.
            migrationBuilder.Sql("ALTER TABLE AspNetUsers ADD CONSTRAINT PK_AspNetUsers PRIMARY KEY (Id)");

            migrationBuilder.Sql("ALTER TABLE AspNetRoles ADD CONSTRAINT PK_AspNetRoles PRIMARY KEY (Id)");

            migrationBuilder.Sql("ALTER TABLE AspNetUserTokens ADD CONSTRAINT PK_AspNetUserTokens PRIMARY KEY (UserId, LoginProvider, Name)");

            migrationBuilder.Sql("ALTER TABLE AspNetUserLogins ADD CONSTRAINT PK_AspNetUserLogins PRIMARY KEY (LoginProvider, ProviderKey)");

            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles ADD CONSTRAINT PK_AspNetUserRoles PRIMARY KEY (UserId, RoleId)");

            migrationBuilder.Sql("ALTER TABLE AspNetUserTokens ADD CONSTRAINT FK_AspNetUserTokens_AspNetUsers_UserId FOREIGN KEY (UserId) REFERENCES AspNetUsers(Id) ON DELETE CASCADE");

            migrationBuilder.Sql("ALTER TABLE AspNetUserLogins ADD CONSTRAINT FK_AspNetUserLogins_AspNetUsers_UserId FOREIGN KEY (UserId) REFERENCES AspNetUsers(Id) ON DELETE CASCADE");

            migrationBuilder.Sql("ALTER TABLE AspNetUserClaims ADD CONSTRAINT FK_AspNetUserClaims_AspNetUsers_UserId FOREIGN KEY (UserId) REFERENCES AspNetUsers(Id) ON DELETE CASCADE");

            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles ADD CONSTRAINT FK_AspNetUserRoles_AspNetUsers_UserId FOREIGN KEY (UserId) REFERENCES AspNetUsers(Id) ON DELETE CASCADE");

            // Unlike Up, the two role-side foreign keys are recreated with ON DELETE CASCADE, so
            // deleting a role also removes its user-role and role-claim rows.
            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles ADD CONSTRAINT FK_AspNetUserRoles_AspNetRoles_RoleId FOREIGN KEY (RoleId) REFERENCES AspNetRoles(Id) ON DELETE CASCADE");

            migrationBuilder.Sql("ALTER TABLE AspNetRoleClaims ADD CONSTRAINT FK_AspNetRoleClaims_AspNetRoles_RoleId FOREIGN KEY (RoleId) REFERENCES AspNetRoles(Id) ON DELETE CASCADE");

            // These recreate the four indexes dropped earlier in Down, now on the nvarchar
            // columns.
            migrationBuilder.Sql("CREATE INDEX IX_AspNetUserLogins_UserId ON AspNetUserLogins(UserId)");

            migrationBuilder.Sql("CREATE INDEX IX_AspNetUserClaims_UserId ON AspNetUserClaims(UserId)");

            migrationBuilder.Sql("CREATE INDEX IX_AspNetUserRoles_RoleId ON AspNetUserRoles(RoleId)");

            migrationBuilder.Sql("CREATE INDEX IX_AspNetRoleClaims_RoleId ON AspNetRoleClaims(RoleId)");

            // The portal role tables come back empty; their rows were dropped by Up.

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
                    // Id is an identity column seeded at 1 with a step of 1, so recreated roles
                    // are numbered from 1 again.
                    table.PrimaryKey("PK_PortalRoles", x => x.Id);
                });

            // PortalUserRoles can only be created after PortalRoles exists and AspNetUsers.Id is
            // back to nvarchar(450). Its UserId (nvarchar(450)) and RoleId (int) must match the
            // columns their foreign keys reference.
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
                    // Deleting an AspNetUsers row cascades to that user's portal role links.
                    table.ForeignKey(
                        name: "FK_PortalUserRoles_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a portal role cascades the same way, so no link row is left
                    // pointing at a missing role.
                    table.ForeignKey(
                        name: "FK_PortalUserRoles_PortalRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "PortalRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Both foreign key columns get an index, so lookups and cascade deletes by role or by
            // user do not scan the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_PortalUserRoles_RoleId",
                table: "PortalUserRoles",
                column: "RoleId");

            // UserId needs its own index because it is not part of the table's primary key, which
            // is only Id.
            migrationBuilder.CreateIndex(
                name: "IX_PortalUserRoles_UserId",
                table: "PortalUserRoles",
                column: "UserId");
        }
    }
}
