using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NetTopologySuite.Geometries;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260325135358_QuotaLimitsTile")]
    partial class QuotaLimitsTile
    {
    }
}
