using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Models.Context.WsmContext))]
    [Migration("20260325111855_NewServiceQuotaMetricsTableIndex")]
    public partial class NewServiceQuotaMetricsTableIndex : Migration
    {
    }
}
