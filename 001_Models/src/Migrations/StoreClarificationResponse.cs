#pragma warning disable CS1591

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations;

[DbContext(typeof(WsmContext))]
[Migration("20260130105816_StoreClarificationResponse")]
public partial class StoreClarificationResponse : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "QuestionResponse",
            table: "ChatBotDialogues",
            type: "nvarchar(max)",
            maxLength: 5000,
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "QuestionResponse",
            table: "ChatBotDialogues");
    }
}
