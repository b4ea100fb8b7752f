using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20250408124526_added-cloudwatch-metrics-table")]
    public partial class addedcloudwatchmetricstable : Migration
    {
    }
}
