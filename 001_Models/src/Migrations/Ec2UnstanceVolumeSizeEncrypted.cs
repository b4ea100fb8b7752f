/*
 * Entity Framework Core migration that adds two required columns, Encrypted and VolumeSizeGB, to
 * the Ec2InstanceTypes table in Up and drops them again in Down.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;


namespace Models.Migrations
{
    public partial class Ec2UnstanceVolumeSizeEncrypted : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, rows already in the table receive the default
            // false when it is added.
            migrationBuilder.AddColumn<bool>(
                name: "Encrypted",
                table: "Ec2InstanceTypes",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Existing rows get 0 here.
            migrationBuilder.AddColumn<int>(
                name: "VolumeSizeGB",
                table: "Ec2InstanceTypes",
                type: "int",
                nullable: false,
                defaultValue: 0);
        }

        /// <summary>
        /// Rolling back drops both columns and loses any values stored in them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Encrypted",
                table: "Ec2InstanceTypes");

            migrationBuilder.DropColumn(
                name: "VolumeSizeGB",
                table: "Ec2InstanceTypes");
        }
    }
}
