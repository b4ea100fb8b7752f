using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;


namespace Models.Migrations
{

    [DbContext(typeof(Context.WsmContext))]
    [Migration("20260928090322_MigrateHistoryToEnum")]
    /// <inheritdoc />
    public partial class MigrateHistoryToEnum : Migration
    {
    }
}
