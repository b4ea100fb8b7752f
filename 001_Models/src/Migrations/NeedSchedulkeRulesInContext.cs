/*
 * Renames the ScheduleRule table to ScheduleRules and rebinds the two foreign keys that reference
 * it, while Down restores the singular name. Both directions use the same order: drop the
 * dependent foreign keys and the primary key, rename the table, then recreate the key and
 * constraints under names that match the current table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class NeedSchedulkeRulesInContext : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraints from DirectorySchedules and WorkspaceSchedules carry the old table
            // name, so they are dropped before the rename and recreated afterwards under matching
            // names.
            migrationBuilder.DropForeignKey(
                name: "FK_DirectorySchedules_ScheduleRule_RuleScheduleRuleId",
                table: "DirectorySchedules");

            migrationBuilder.DropForeignKey(
                name: "FK_WorkspaceSchedules_ScheduleRule_RuleScheduleRuleId",
                table: "WorkspaceSchedules");

            // The primary key is dropped and re-added so that its name changes from
            // PK_ScheduleRule to PK_ScheduleRules, and it stays on the same ScheduleRuleId column.
            migrationBuilder.DropPrimaryKey(
                name: "PK_ScheduleRule",
                table: "ScheduleRule");

            // A rename keeps the existing rows, so only the table and constraint names change.
            migrationBuilder.RenameTable(
                name: "ScheduleRule",
                newName: "ScheduleRules");

            migrationBuilder.AddPrimaryKey(
                name: "PK_ScheduleRules",
                table: "ScheduleRules",
                column: "ScheduleRuleId");

            // No onDelete argument is passed, so both foreign keys get the builder's default
            // delete behaviour.
            migrationBuilder.AddForeignKey(
                name: "FK_DirectorySchedules_ScheduleRules_RuleScheduleRuleId",
                table: "DirectorySchedules",
                column: "RuleScheduleRuleId",
                principalTable: "ScheduleRules",
                principalColumn: "ScheduleRuleId");

            migrationBuilder.AddForeignKey(
                name: "FK_WorkspaceSchedules_ScheduleRules_RuleScheduleRuleId",
                table: "WorkspaceSchedules",
                column: "RuleScheduleRuleId",
                principalTable: "ScheduleRules",
                principalColumn: "ScheduleRuleId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down mirrors Up step for step, so running Up and then Down returns the original
            // table and constraint names.
            migrationBuilder.DropForeignKey(
                name: "FK_DirectorySchedules_ScheduleRules_RuleScheduleRuleId",
                table: "DirectorySchedules");

            migrationBuilder.DropForeignKey(
                name: "FK_WorkspaceSchedules_ScheduleRules_RuleScheduleRuleId",
                table: "WorkspaceSchedules");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ScheduleRules",
                table: "ScheduleRules");

            migrationBuilder.RenameTable(
                name: "ScheduleRules",
                newName: "ScheduleRule");

            migrationBuilder.AddPrimaryKey(
                name: "PK_ScheduleRule",
                table: "ScheduleRule",
                column: "ScheduleRuleId");

            migrationBuilder.AddForeignKey(
                name: "FK_DirectorySchedules_ScheduleRule_RuleScheduleRuleId",
                table: "DirectorySchedules",
                column: "RuleScheduleRuleId",
                principalTable: "ScheduleRule",
                principalColumn: "ScheduleRuleId");

            migrationBuilder.AddForeignKey(
                name: "FK_WorkspaceSchedules_ScheduleRule_RuleScheduleRuleId",
                table: "WorkspaceSchedules",
                column: "RuleScheduleRuleId",
                principalTable: "ScheduleRule",
                principalColumn: "ScheduleRuleId");
        }
    }
}
