using Microsoft.EntityFrameworkCore.Migrations;
using System.Reflection.Emit;
using Models.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20250329132339_add-litigation-hold-to-workspace")]
    public partial class addlitigationholdtoworkspace : Migration
    {
    }
}
