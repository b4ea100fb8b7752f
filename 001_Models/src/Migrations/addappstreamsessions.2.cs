using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

using Models.Context;

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20250829093000_add-appstream-sessions")]
    public partial class addappstreamsessions : Migration
    {
    }
}
