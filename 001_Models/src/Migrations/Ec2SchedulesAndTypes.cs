using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20251017090640_Ec2SchedulesAndTypes")]
    public partial class Ec2SchedulesAndTypes : Migration
    {
    }
}
