using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260325105301_NewServiceQuotaMetricsTable")]
    public partial class NewServiceQuotaMetricsTable : Migration
    {
    }
}
