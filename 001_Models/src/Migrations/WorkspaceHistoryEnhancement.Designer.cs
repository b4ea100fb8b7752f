#nullable disable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Models.Context;

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260928090019_WorkspaceHistoryEnhancement")]
    public partial class WorkspaceHistoryEnhancement : Migration
    {
        public WorkspaceHistoryEnhancement()
        {
        }
    }
}
