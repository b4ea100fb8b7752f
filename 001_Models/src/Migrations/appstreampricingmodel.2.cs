using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Models.Context.WsmContext))]
    [Migration("20250901112308_appstream-pricing-model")]
    public partial class appstreampricingmodel : Migration
    {
    }
}
