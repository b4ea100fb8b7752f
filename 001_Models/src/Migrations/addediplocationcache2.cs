using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;

#nullable disable

namespace Models.Migrations {
	[DbContext(typeof(WsmContext))]
	[Migration("20240625083433_added-ip-location-cache2")]
	public partial class addediplocationcache2 : Migration{
	}
}
