using Models.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;


namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20250331215435_added-enable-ad-group-sync-toggle")]
    public partial class addedenableadgroupsynctoggle : Migration
    {
    }
}
