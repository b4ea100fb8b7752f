namespace Models.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    [DbContext(typeof(Models.Context.WsmContext))]
    [Migration("20260603081805_LinkEc2InstanceToSchedule")]
    public partial class LinkEc2InstanceToSchedule : Migration
    {
    }
}
