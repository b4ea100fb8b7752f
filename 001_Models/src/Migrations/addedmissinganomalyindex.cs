/*
 * Entity Framework Core migration that adds a non-unique, non-clustered index on
 * AnomalyMetricAggregates over CreatedUtc then Id, and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class addedmissinganomalyindex : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // CreatedUtc leads so range filters on creation time can seek the index, with Id
            // breaking ties.
            migrationBuilder.CreateIndex(
                name: "IX_AnomalyMetricAggregated_Purge",
                table: "AnomalyMetricAggregates",
                columns: new[] { "CreatedUtc", "Id" },
                unique: false).Annotation("SqlServer:Clustered", false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Name and table must match those used in Up.
            migrationBuilder.DropIndex(
                name: "IX_AnomalyMetricAggregated_Purge",
                table: "AnomalyMetricAggregates");
        }
    }
}
