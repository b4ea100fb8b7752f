#pragma warning disable CA1861

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260202154305_PostProvisioningTableRegion")]
    public partial class PostProvisioningTableRegion : Migration
    {
        /// <summary>
        /// EF Core instantiates migrations through a public parameterless constructor when applying
        /// them.
        /// </summary>
        public PostProvisioningTableRegion() { }
    }
}

#pragma warning restore CA1861
