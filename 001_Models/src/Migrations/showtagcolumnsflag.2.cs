using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260703082112_show-tag-columns-flag")]
    public partial class showtagcolumnsflag : Migration
    {
    }
}
