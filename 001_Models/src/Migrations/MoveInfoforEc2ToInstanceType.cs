using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class MoveInfoforEc2ToInstanceType : Migration
    {
    }
}
