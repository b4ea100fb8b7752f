#pragma warning disable CS1591

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations;

[DbContext(typeof(WsmContext))]
[Migration("20260130105816_StoreClarificationResponse")]
public partial class StoreClarificationResponse : Migration
{
}
