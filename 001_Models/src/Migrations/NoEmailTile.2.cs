namespace Models.Migrations;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

/// <inheritdoc />
public partial class NoEmailTile : Migration {

	/// <inheritdoc />
	protected override void Up(MigrationBuilder migrationBuilder) {
		
	}

	/// <inheritdoc />
	protected override void Down(MigrationBuilder migrationBuilder) {
		
	}

}
