/*
 * EF Core migration that adds a nullable DateCompleted datetime2 column to the WsmWorkOrders and
 * WsmAssetWorkOrders tables in Up and drops both columns in Down.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

namespace Models.Migrations;

/// <inheritdoc />
[DbContext(typeof(WsmContext))]
[Migration("20260612073418_added-completed-date")]
public partial class addedcompleteddate : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing rows need no value when the column is added.
        migrationBuilder.AddColumn<DateTime>(
            name: "DateCompleted",
            table: "WsmWorkOrders",
            type: "datetime2",
            nullable: true);

        // Any column added here needs a matching drop in Down so rollback restores the old schema.
        migrationBuilder.AddColumn<DateTime>(
            name: "DateCompleted",
            table: "WsmAssetWorkOrders",
            type: "datetime2",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards any completion dates already stored in it.
        migrationBuilder.DropColumn(
            name: "DateCompleted",
            table: "WsmWorkOrders");

        migrationBuilder.DropColumn(
            name: "DateCompleted",
            table: "WsmAssetWorkOrders");
    }
}
