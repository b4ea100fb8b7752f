using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260225152815_added-missing-anomaly-index")]
    public partial class addedmissinganomalyindex : Migration
    {
    }
}
