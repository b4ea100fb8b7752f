using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations;

using Models.Context;

[DbContext(typeof(WsmContext))]
[Migration("20250924101552_increased-string-length-for-iplocation")]
public partial class increasedstringlengthforiplocation : Migration
{
}
