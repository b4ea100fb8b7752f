using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20250329112537_added-litigation-hold-info")]
    public partial class addedlitigationholdinfo : Migration
    {
    }
}
