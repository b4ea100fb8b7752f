/*
 * Replaces the Frequency column of the EmailReminders table with a nullable int column named
 * FrequencyDays when the migration is applied.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20251021142917_UNusedWorkSpaceRemindersFrequencyAsIntFromTime")]
    public partial class UNusedWorkSpaceRemindersFrequencyAsIntFromTime : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The drop runs first and its values are not copied, so every existing row gets null
            // in FrequencyDays.
            migrationBuilder.DropColumn("Frequency", "EmailReminders");

            migrationBuilder.AddColumn<int>("FrequencyDays", "EmailReminders", type: "int", nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
