using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260703091807_workspace-visible-columns-dynamic-tags")]
    public partial class workspacevisiblecolumnsdynamictags : Migration
    {
    }
}
