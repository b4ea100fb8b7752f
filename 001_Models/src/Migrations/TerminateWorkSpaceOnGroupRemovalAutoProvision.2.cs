using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class TerminateWorkSpaceOnGroupRemovalAutoProvision : Migration
    {
    }
}
