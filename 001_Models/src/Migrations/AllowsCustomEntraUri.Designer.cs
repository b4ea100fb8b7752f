using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20251219000023_AllowsCustomEntraUri")]
    public partial class AllowsCustomEntraUri : Migration
    {
    }
}
