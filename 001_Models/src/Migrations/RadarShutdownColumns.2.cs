/*
 * Ties the RadarShutdownColumns migration to WsmContext through its attributes, so EF Core can
 * find and apply it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations;

[DbContext(typeof(Context.WsmContext))]
[Migration("20260603072008_RadarShutdownColumns")]
public partial class RadarShutdownColumns : Migration
{
    /// <summary>
    /// EF Core creates the migration through this parameterless constructor, which sets no state.
    /// </summary>
    public RadarShutdownColumns()
    {
    }
}
