/*
 * Schema migration for the WsmContext database that adds domain-join settings to Ec2InstanceTypes
 * and links Ec2Instances to a type through a new nullable foreign key. Up adds the columns, then
 * the index and the constraint. Down removes them in reverse dependency order, so the constraint
 * is gone before its column is dropped.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260406112654_ExtendEc2Instances")]
    public partial class ExtendEc2Instances : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable, so existing type rows need the default, and each one starts with
            // DomainJoin set to false.
            migrationBuilder.AddColumn<bool>(
                name: "DomainJoin",
                table: "Ec2InstanceTypes",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "FqdnToJoin",
                table: "Ec2InstanceTypes",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TargetOu",
                table: "Ec2InstanceTypes",
                type: "nvarchar(400)",
                maxLength: 400,
                nullable: true);

            // Nullable so that instance rows already in the table stay valid without a type; they
            // hold null until one is assigned.
            migrationBuilder.AddColumn<int>(
                name: "Ec2InstanceTypeId",
                table: "Ec2Instances",
                type: "int",
                nullable: true);

            // Declared varchar rather than nvarchar, unlike the other new text columns, so it
            // stores non-Unicode text.
            migrationBuilder.AddColumn<string>(
                name: "RequiredComputerName",
                table: "Ec2Instances",
                type: "varchar(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Ec2Instances_Ec2InstanceTypeId",
                table: "Ec2Instances",
                column: "Ec2InstanceTypeId");

            // NoAction makes the database reject deleting a type row that instances still
            // reference, instead of cascading or setting null.
            migrationBuilder.AddForeignKey(
                name: "FK_Ec2Instances_Ec2InstanceTypes_Ec2InstanceTypeId",
                table: "Ec2Instances",
                column: "Ec2InstanceTypeId",
                principalTable: "Ec2InstanceTypes",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint is dropped before the index and the column it uses, since the
            // database will not drop a column that a constraint or index still depends on.
            migrationBuilder.DropForeignKey(
                name: "FK_Ec2Instances_Ec2InstanceTypes_Ec2InstanceTypeId",
                table: "Ec2Instances");

            migrationBuilder.DropIndex(
                name: "IX_Ec2Instances_Ec2InstanceTypeId",
                table: "Ec2Instances");

            migrationBuilder.DropColumn(
                name: "DomainJoin",
                table: "Ec2InstanceTypes");

            migrationBuilder.DropColumn(
                name: "FqdnToJoin",
                table: "Ec2InstanceTypes");

            migrationBuilder.DropColumn(
                name: "TargetOu",
                table: "Ec2InstanceTypes");

            migrationBuilder.DropColumn(
                name: "Ec2InstanceTypeId",
                table: "Ec2Instances");

            migrationBuilder.DropColumn(
                name: "RequiredComputerName",
                table: "Ec2Instances");
        }
    }
}
