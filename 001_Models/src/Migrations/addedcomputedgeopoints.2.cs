/*
 * Tags this partial migration class with its identifier and the WsmContext type, so EF Core
 * tooling can find and apply it.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;

namespace Models.Migrations;

[DbContext(typeof(WsmContext))]
[Migration("20260114134758_added-computed-geopoints")]
public partial class addedcomputedgeopoints : Migration
{
  /// <summary>
  /// EF Core creates migrations through a parameterless constructor; this one adds no setup.
  /// </summary>
  public addedcomputedgeopoints()
  {
  }
}
