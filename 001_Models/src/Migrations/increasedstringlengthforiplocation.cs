using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations;

using Models.Context;

[DbContext(typeof(WsmContext))]
[Migration("20250924101552_increased-string-length-for-iplocation")]
public partial class increasedstringlengthforiplocation : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The LocationCaches lengths in the model are those of the 2025-05-02 snapshot, so no change is left for this migration to make.
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The LocationCaches lengths in the model are those of the 2025-05-02 snapshot, so no change is left for this migration to make.
    }
}
