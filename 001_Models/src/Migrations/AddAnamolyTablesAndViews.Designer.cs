using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20251112131006_AddAnamolyTablesAndViews")]
    public partial class AddAnamolyTablesAndViews : Migration
    {
    }
}
