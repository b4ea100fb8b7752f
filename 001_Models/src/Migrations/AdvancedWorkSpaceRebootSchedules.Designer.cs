using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(Context.WsmContext))]
    [Migration("20260112105434_AdvancedWorkSpaceRebootSchedules")]
    /// <inheritdoc />
    public partial class AdvancedWorkSpaceRebootSchedules : Migration
    {
    }
}
