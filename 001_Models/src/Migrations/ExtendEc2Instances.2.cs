using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(WsmContext))]
    [Migration("20260406112654_ExtendEc2Instances")]
    public partial class ExtendEc2Instances : Migration
    {
    }
}
