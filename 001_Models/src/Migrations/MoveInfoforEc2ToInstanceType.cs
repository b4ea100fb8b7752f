using Microsoft.EntityFrameworkCore.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;
#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260406120000_MoveInfoforEc2ToInstanceType")]
    /// <inheritdoc />
    public partial class MoveInfoforEc2ToInstanceType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The instance-type columns stand in Ec2InstanceTypes from InstanceTypesForEdit and ExtendEc2Instances, so no schema change is left here.
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The instance-type columns stand in Ec2InstanceTypes from InstanceTypesForEdit and ExtendEc2Instances, so no schema change is left here.
        }
    }
}
