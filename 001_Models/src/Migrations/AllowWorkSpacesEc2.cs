using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20251022143744_AllowWorkSpacesEc2")]
    public partial class AllowWorkSpacesEc2 : Migration
    {
    }
}
