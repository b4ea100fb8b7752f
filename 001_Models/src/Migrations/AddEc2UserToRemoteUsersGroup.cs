/*
 * An Entity Framework Core migration that adds a required integer column RdsGroupJoinCount to the
 * Ec2Instances table when applied, and removes it when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Context.WsmContext))]
    [Migration("20260727101211_AddEc2UserToRemoteUsersGroup")]
    public partial class AddEc2UserToRemoteUsersGroup : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows already in the table need a value for this non-nullable column, so the default
            // of 0 fills them.
            migrationBuilder.AddColumn<int>(
                name: "RdsGroupJoinCount",
                table: "Ec2Instances",
                type: "int",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored counts, so rolling back and reapplying
            // leaves every row at 0.
            migrationBuilder.DropColumn(
                name: "RdsGroupJoinCount",
                table: "Ec2Instances");
        }
    }
}
