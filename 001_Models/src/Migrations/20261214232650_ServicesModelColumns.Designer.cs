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
    [Migration("20261214232650_ServicesModelColumns")]
    partial class ServicesModelColumns
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
