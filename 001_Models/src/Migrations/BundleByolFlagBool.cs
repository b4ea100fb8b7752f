/*
 * Changes the database schema for the WsmContext model, in the step order given by the migration
 * id. Up turns the text column Bundles.Byol into a non-null bit flag and adds six non-null bit
 * columns to BundleFilters. Down drops those six columns and turns Byol back into nullable text.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260320111916_BundleByolFlagBool")]
    public partial class BundleByolFlagBool : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing Byol text must be something SQL Server can convert to bit, or the column
            // change fails and the migration stops; the false default covers rows that need a
            // value.
            migrationBuilder.AlterColumn<bool>(
                name: "Byol",
                table: "Bundles",
                type: "bit",
                nullable: false,
                defaultValue: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true);

            // Every existing BundleFilters row gets false in this new column, since it is non-null
            // with a false default.
            migrationBuilder.AddColumn<bool>(
                name: "GeneralPurpose4XLarge",
                table: "BundleFilters",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Same as the column above: existing rows read false until set.
            migrationBuilder.AddColumn<bool>(
                name: "GeneralPurpose8XLarge",
                table: "BundleFilters",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "Windows11",
                table: "BundleFilters",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "Windows16",
                table: "BundleFilters",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "Windows22",
                table: "BundleFilters",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // The last of the new BundleFilters flags; Down removes all six by name.
            migrationBuilder.AddColumn<bool>(
                name: "Windows25",
                table: "BundleFilters",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards the flags stored in it, so a later Up starts them all at
            // false again.
            migrationBuilder.DropColumn(
                name: "GeneralPurpose4XLarge",
                table: "BundleFilters");

            migrationBuilder.DropColumn(
                name: "GeneralPurpose8XLarge",
                table: "BundleFilters");

            migrationBuilder.DropColumn(
                name: "Windows11",
                table: "BundleFilters");

            migrationBuilder.DropColumn(
                name: "Windows16",
                table: "BundleFilters");

            migrationBuilder.DropColumn(
                name: "Windows22",
                table: "BundleFilters");

            migrationBuilder.DropColumn(
                name: "Windows25",
                table: "BundleFilters");

            // Byol goes back to nullable text, but the old text and nulls are not restored; rows
            // keep only what converting each bit to text gives.
            migrationBuilder.AlterColumn<string>(
                name: "Byol",
                table: "Bundles",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(bool),
                oldType: "bit");
        }
    }
}
