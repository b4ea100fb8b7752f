#pragma warning disable 219, 612, 618
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20250226150059_PoolFkPoolHostory")]
    public partial class PoolFkPoolHostory : Migration
    {
    }
}
