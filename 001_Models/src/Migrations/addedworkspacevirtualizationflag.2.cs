using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260825144256_added-workspace-virtualization-flag")]
    public partial class addedworkspacevirtualizationflag : Migration
    {
    }
}
