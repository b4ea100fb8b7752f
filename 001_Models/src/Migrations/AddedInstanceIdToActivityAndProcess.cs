#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Models.Migrations;

/// <inheritdoc />
public partial class AddedInstanceIdToActivityAndProcess : Migration {
  #region Methods

  #endregion

}
