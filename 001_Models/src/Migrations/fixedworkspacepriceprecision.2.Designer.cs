#pragma warning disable CS1591

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;
using NetTopologySuite.Geometries;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20241211221904_fixed-workspace-price-precision")]
    partial class fixedworkspacepriceprecision
    {
    }
}
