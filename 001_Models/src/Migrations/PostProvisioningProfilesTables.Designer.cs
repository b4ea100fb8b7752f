using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Models.Migrations
{
	/// <inheritdoc />
	[DbContext(typeof(WsmContext))]
	[Migration("20260202170112_PostProvisioningProfilesTables")]
	public partial class PostProvisioningProfilesTables : Migration
	{
	}
}
