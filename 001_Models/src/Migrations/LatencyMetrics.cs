using Microsoft.EntityFrameworkCore.Migrations;


namespace Models.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::Models.Context.WsmContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20251230133449_LatencyMetrics")]
    public partial class LatencyMetrics : Migration
    {
    }
}
