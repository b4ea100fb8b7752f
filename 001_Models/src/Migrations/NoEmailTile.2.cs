namespace Models.Migrations;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

/// <inheritdoc />
[DbContext(typeof(WsmContext))]
[Migration("20260401101748_NoEmailTile")]
public partial class NoEmailTile : Migration {

	/// <inheritdoc />
	protected override void Up(MigrationBuilder migrationBuilder) {
		
	}

	/// <inheritdoc />
	protected override void Down(MigrationBuilder migrationBuilder) {
		
	}

}
