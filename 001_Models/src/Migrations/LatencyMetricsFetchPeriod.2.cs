using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20251230134137_LatencyMetricsFetchPeriod")]
    public partial class LatencyMetricsFetchPeriod : Migration
    {
    }
}
