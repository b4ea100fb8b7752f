/*
 * Adds four nullable or defaulted columns to the WsmLogs table so log rows can carry a
 * fingerprint, first and last seen times and a repeat count; Down removes the same four columns,
 * losing any values stored in them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

namespace Models.Migrations;

[DbContext(typeof(WsmContext))]
[Migration("20260325164114_DeDupeErrorLogs")]
public partial class DeDupeErrorLogs : Migration {
	/// <inheritdoc />
	protected override void Up(MigrationBuilder migrationBuilder) {
		// Nullable, so existing rows need no fingerprint value.
		migrationBuilder.AddColumn<string>(
			name: "Fingerprint",
			table: "WsmLogs",
			type: "nvarchar(300)",
			maxLength: 300,
			nullable: true);

		// Non-nullable, so existing rows are filled with the year-1 minimum DateTime.
		migrationBuilder.AddColumn<DateTime>(
			name: "FirstSeenUtc",
			table: "WsmLogs",
			type: "datetime2",
			nullable: false,
			defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

		migrationBuilder.AddColumn<DateTime>(
			name: "LastSeenUtc",
			table: "WsmLogs",
			type: "datetime2",
			nullable: false,
			defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

		// Existing rows start with a count of zero.
		migrationBuilder.AddColumn<int>(
			name: "RepeatCount",
			table: "WsmLogs",
			type: "int",
			nullable: false,
			defaultValue: 0);
	}

	/// <inheritdoc />
	protected override void Down(MigrationBuilder migrationBuilder) {
		migrationBuilder.DropColumn(
			name: "Fingerprint",
			table: "WsmLogs");

		migrationBuilder.DropColumn(
			name: "FirstSeenUtc",
			table: "WsmLogs");

		migrationBuilder.DropColumn(
			name: "LastSeenUtc",
			table: "WsmLogs");

		migrationBuilder.DropColumn(
			name: "RepeatCount",
			table: "WsmLogs");
	}
}
