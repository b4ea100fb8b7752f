using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::Models.Context.WsmContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20241118115421_workspace-pool-switch")]
    public partial class workspacepoolswitch : Migration
    {
    }
}
