using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;
using NetTopologySuite.Geometries;

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20251114145150_config-diagnostic-logging")]
    public partial class configdiagnosticlogging : Migration
    {
    }
}
