using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations;

[DbContext(typeof(WsmContext))]
[Migration("20241029095447_pool-peak-sessions")]
public partial class poolpeaksessions : Migration { }
