using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <summary>
    /// The target model after this migration stands in WsmContextModelSnapshot.
    /// </summary>
    [DbContext(typeof(WsmContext))]
    [Migration("20261215030000_ReportAndPoolAlertSqlObjects")]
    partial class ReportAndPoolAlertSqlObjects
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
