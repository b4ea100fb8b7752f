/*
 * An Entity Framework Core migration for WsmContext that adds a non-null flag column to the
 * AutoProvision table and creates an AutoProvisionDirectory child table that references it. Up
 * applies these schema changes and Down undoes them in reverse order. The Migration attribute's
 * identifier determines where this step falls among the context's migrations.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260217160333_added-multi-directory-ap")]
    public partial class addedmultidirectoryap : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false gives existing rows a value, which is needed because the column
            // is added as non-nullable.
            migrationBuilder.AddColumn<bool>(
                name: "UseMultipleDirectories",
                table: "AutoProvision",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Id is a SQL Server identity that starts at 1 and increases by 1, while DirectoryId
            // may be null and holds at most 50 characters.
            migrationBuilder.CreateTable(
                name: "AutoProvisionDirectory",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AutoProvisionId = table.Column<int>(type: "int", nullable: false),
                    DirectoryId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    CatchAll = table.Column<bool>(type: "bit", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AutoProvisionDirectory", x => x.Id);
                    // Because of the cascade rule, deleting an AutoProvision row also deletes its
                    // AutoProvisionDirectory rows.
                    table.ForeignKey(
                        name: "FK_AutoProvisionDirectory_AutoProvision_AutoProvisionId",
                        column: x => x.AutoProvisionId,
                        principalTable: "AutoProvision",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This index on the foreign key column speeds up finding the directory rows that
            // belong to one AutoProvision row.
            migrationBuilder.CreateIndex(
                name: "IX_AutoProvisionDirectory_AutoProvisionId",
                table: "AutoProvisionDirectory",
                column: "AutoProvisionId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its key, foreign key and index, and it reverses Up's
            // steps in the opposite order.
            migrationBuilder.DropTable(
                name: "AutoProvisionDirectory");

            migrationBuilder.DropColumn(
                name: "UseMultipleDirectories",
                table: "AutoProvision");
        }
    }
}
