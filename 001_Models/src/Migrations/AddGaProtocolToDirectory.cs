using System.Text.Json;
using System.Text.Json.Serialization;

using Microsoft.EntityFrameworkCore.Migrations;

using Models;

namespace Models.Migrations;

using Models.Context;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

using NetTopologySuite.Geometries;

#nullable disable

[DbContext(typeof(WsmContext))]
[Migration("20260518084737_AddGaProtocolToDirectory")]
public partial class AddGaProtocolToDirectory : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "GlobalAcceleratorProtocol",
            table: "Directories",
            type: "nvarchar(25)",
            maxLength: 25,
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "GlobalAcceleratorProtocol",
            table: "Directories");
    }
}
