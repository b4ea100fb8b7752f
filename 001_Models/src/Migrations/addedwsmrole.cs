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
            // PortalUserRoles is dropped first, so any key it holds to PortalRoles is gone before
            // PortalRoles is dropped.
            migrationBuilder.DropTable(
                name: "PortalUserRoles");

            migrationBuilder.DropTable(
                name: "PortalRoles");

            // SQL Server cannot change the type of a column used by a key or index. All foreign
            // keys go first, because a primary key still referenced by one cannot be dropped.
            // These constraint and index names are hard-coded and must match the database exactly,
            // or the statement fails.
            migrationBuilder.Sql("ALTER TABLE AspNetUserTokens DROP CONSTRAINT FK_AspNetUserTokens_AspNetUsers_UserId");
            
            migrationBuilder.Sql("ALTER TABLE AspNetUserLogins DROP CONSTRAINT FK_AspNetUserLogins_AspNetUsers_UserId");
            
            migrationBuilder.Sql("ALTER TABLE AspNetUserClaims DROP CONSTRAINT FK_AspNetUserClaims_AspNetUsers_UserId");
            
            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles DROP CONSTRAINT FK_AspNetUserRoles_AspNetUsers_UserId");
            
            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles DROP CONSTRAINT FK_AspNetUserRoles_AspNetRoles_RoleId");
            
            migrationBuilder.Sql("ALTER TABLE AspNetRoleClaims DROP CONSTRAINT FK_AspNetRoleClaims_AspNetRoles_RoleId");
            
            migrationBuilder.Sql("ALTER TABLE AspNetUserTokens DROP CONSTRAINT PK_AspNetUserTokens");

            migrationBuilder.Sql("ALTER TABLE AspNetUserLogins DROP CONSTRAINT PK_AspNetUserLogins");

            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles DROP CONSTRAINT PK_AspNetUserRoles");

            migrationBuilder.Sql("ALTER TABLE AspNetUsers DROP CONSTRAINT PK_AspNetUsers");

            migrationBuilder.Sql("ALTER TABLE AspNetRoles DROP CONSTRAINT PK_AspNetRoles");
            
            // No UserId index is dropped on AspNetUserTokens, because its key begins with UserId.
            migrationBuilder.Sql("DROP INDEX IX_AspNetUserLogins_UserId ON AspNetUserLogins");

            migrationBuilder.Sql("DROP INDEX IX_AspNetUserClaims_UserId ON AspNetUserClaims");

            migrationBuilder.Sql("DROP INDEX IX_AspNetUserRoles_RoleId ON AspNetUserRoles");

            migrationBuilder.Sql("DROP INDEX IX_AspNetRoleClaims_RoleId ON AspNetRoleClaims");
            
            // Every existing value must convert to a uniqueidentifier, or the statement fails and
            // the migration stops. A linked UserId or RoleId must convert to the same value as the
            // Id it points to, or re-adding the foreign keys fails.
            migrationBuilder.Sql("ALTER TABLE AspNetUsers ALTER COLUMN Id UNIQUEIDENTIFIER NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetRoles ALTER COLUMN Id UNIQUEIDENTIFIER NOT NULL");
            
            migrationBuilder.Sql("ALTER TABLE AspNetUserTokens ALTER COLUMN UserId UNIQUEIDENTIFIER NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetUserLogins ALTER COLUMN UserId UNIQUEIDENTIFIER NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetUserClaims ALTER COLUMN UserId UNIQUEIDENTIFIER NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles ALTER COLUMN UserId UNIQUEIDENTIFIER NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles ALTER COLUMN RoleId UNIQUEIDENTIFIER NOT NULL");

            migrationBuilder.Sql("ALTER TABLE AspNetRoleClaims ALTER COLUMN RoleId UNIQUEIDENTIFIER NOT NULL");
            
            // Primary keys are restored before the foreign keys, because a foreign key needs a key
            // on the column it references.
            migrationBuilder.Sql("ALTER TABLE AspNetUsers ADD CONSTRAINT PK_AspNetUsers PRIMARY KEY (Id)");

            migrationBuilder.Sql("ALTER TABLE AspNetRoles ADD CONSTRAINT PK_AspNetRoles PRIMARY KEY (Id)");
            
            migrationBuilder.Sql("ALTER TABLE AspNetUserTokens ADD CONSTRAINT PK_AspNetUserTokens PRIMARY KEY (UserId, LoginProvider, Name)");

            migrationBuilder.Sql("ALTER TABLE AspNetUserLogins ADD CONSTRAINT PK_AspNetUserLogins PRIMARY KEY (LoginProvider, ProviderKey)");

            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles ADD CONSTRAINT PK_AspNetUserRoles PRIMARY KEY (UserId, RoleId)");
            
            migrationBuilder.Sql("ALTER TABLE AspNetUserTokens ADD CONSTRAINT FK_AspNetUserTokens_AspNetUsers_UserId FOREIGN KEY (UserId) REFERENCES AspNetUsers(Id) ON DELETE CASCADE");

            migrationBuilder.Sql("ALTER TABLE AspNetUserLogins ADD CONSTRAINT FK_AspNetUserLogins_AspNetUsers_UserId FOREIGN KEY (UserId) REFERENCES AspNetUsers(Id) ON DELETE CASCADE");

            migrationBuilder.Sql("ALTER TABLE AspNetUserClaims ADD CONSTRAINT FK_AspNetUserClaims_AspNetUsers_UserId FOREIGN KEY (UserId) REFERENCES AspNetUsers(Id) ON DELETE CASCADE");

            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles ADD CONSTRAINT FK_AspNetUserRoles_AspNetUsers_UserId FOREIGN KEY (UserId) REFERENCES AspNetUsers(Id) ON DELETE CASCADE");

            // Unlike the user links, the role links have no cascade. Deleting a role that still
            // has user-role or role-claim rows is refused.
            migrationBuilder.Sql("ALTER TABLE AspNetUserRoles ADD CONSTRAINT FK_AspNetUserRoles_AspNetRoles_RoleId FOREIGN KEY (RoleId) REFERENCES AspNetRoles(Id)");

            migrationBuilder.Sql("ALTER TABLE AspNetRoleClaims ADD CONSTRAINT FK_AspNetRoleClaims_AspNetRoles_RoleId FOREIGN KEY (RoleId) REFERENCES AspNetRoles(Id)");
            
            migrationBuilder.Sql("CREATE INDEX IX_AspNetUserLogins_UserId ON AspNetUserLogins(UserId)");
            
            migrationBuilder.Sql("CREATE INDEX IX_AspNetUserClaims_UserId ON AspNetUserClaims(UserId)");
            
            migrationBuilder.Sql("CREATE INDEX IX_AspNetUserRoles_RoleId ON AspNetUserRoles(RoleId)");
            
            migrationBuilder.Sql("CREATE INDEX IX_AspNetRoleClaims_RoleId ON AspNetRoleClaims(RoleId)");
        }
    }
}
