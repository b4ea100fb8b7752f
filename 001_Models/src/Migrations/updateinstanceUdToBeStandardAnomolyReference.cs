using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20251119075231_updateinstanceUdToBeStandardAnomolyReference")]
    public partial class updateinstanceUdToBeStandardAnomolyReference : Migration
    {
    }
}
