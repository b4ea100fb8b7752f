using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20251203095356_refactored-anomaly-metric-aggregates")]
    public partial class refactoredanomalymetricaggregates : Migration
    {

    }
}
