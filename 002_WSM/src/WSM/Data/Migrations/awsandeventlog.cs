#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WSM.Data.Migrations
{
	/// <inheritdoc />
	public partial class awsandeventlog : Migration
	{
		/// <inheritdoc />
		protected override void Down(MigrationBuilder migrationBuilder)
		{
			// Rolling back drops these five tables with every row in them, and nothing here copies
			// the data out first.
			migrationBuilder.DropTable(
				name: "Bundles");

			migrationBuilder.DropTable(
				name: "Directories");

			migrationBuilder.DropTable(
				name: "Images");

			migrationBuilder.DropTable(
				name: "PortalConfiguration");

			migrationBuilder.DropTable(
				name: "RateExceededLogs");
		}
	}
}
#pragma warning restore CA1814, CS8981 // Prefer jagged arrays over multidimensional
