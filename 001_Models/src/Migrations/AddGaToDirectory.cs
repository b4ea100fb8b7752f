using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(Context.WsmContext))]
    [Migration("20260518083500_AddGaToDirectory")]
    public partial class AddGaToDirectory : Migration
    {
    }
}
