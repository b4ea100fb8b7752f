using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20251007125731_added-account-region-to-ec2-instance")]
    public partial class addedaccountregiontoec2instance : Migration
    {
    }
}
