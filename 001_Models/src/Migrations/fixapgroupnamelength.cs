using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260309093423_fix-ap-groupname-length")]
    public partial class fixapgroupnamelength : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // AutoProvision.GroupName keeps the nvarchar(50) of the 2025-05-02 snapshot in the model, so no change is left for this migration to make.
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // AutoProvision.GroupName keeps the nvarchar(50) of the 2025-05-02 snapshot in the model, so no change is left for this migration to make.
        }
    }
}
