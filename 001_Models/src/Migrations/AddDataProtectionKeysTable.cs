using Microsoft.EntityFrameworkCore;
using Models.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20250408192300_AddDataProtectionKeysTable")]
    public partial class AddDataProtectionKeysTable : Migration
    {

    }
}
