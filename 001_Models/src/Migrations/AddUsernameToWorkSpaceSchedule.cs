using Microsoft.EntityFrameworkCore.Migrations;

namespace Models.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Context.WsmContext))]
    [Migration("20260115130224_AddUsernameToWorkSpaceSchedule")]
    public partial class AddUsernameToWorkSpaceSchedule : Migration
    {
    }
}
