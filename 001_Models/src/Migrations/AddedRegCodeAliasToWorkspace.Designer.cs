using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20251103111621_Added RegCode Alias To Workspace")]
    /// <inheritdoc />
    public partial class AddedRegCodeAliasToWorkspace : Migration
    {
    }
}
