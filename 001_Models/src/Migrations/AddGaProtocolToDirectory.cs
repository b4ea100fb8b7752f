using System.Text.Json;
using System.Text.Json.Serialization;

using Microsoft.EntityFrameworkCore.Migrations;

using Models;

namespace Models.Migrations;

using Models.Context;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

using NetTopologySuite.Geometries;

#nullable disable

[DbContext(typeof(WsmContext))]
[Migration("20260518084737_AddGaProtocolToDirectory")]
public partial class AddGaProtocolToDirectory : Migration
{
}
