using Models.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260202170325_PostProvisioningProfilesTablesINdex")]
    public partial class PostProvisioningProfilesTablesINdex : Migration
    {
    }
}
