using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20251017150031_ExtendInstanceFieldLengths")]
    public partial class ExtendInstanceFieldLengths : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Ec2Instances text columns are nvarchar(max) from add-ec2-instance on, so no length is left to extend.
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The Ec2Instances text columns are nvarchar(max) from add-ec2-instance on, so no length is left to extend.
        }
    }
}
