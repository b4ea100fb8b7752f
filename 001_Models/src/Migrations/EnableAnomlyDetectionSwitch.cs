using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20251116100448_EnableAnomlyDetectionSwitch")]
    public partial class EnableAnomlyDetectionSwitch : Migration
    {
    }
}
