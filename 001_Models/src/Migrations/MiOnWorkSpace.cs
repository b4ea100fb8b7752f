using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class MiOnWorkSpace : Migration
    {
    }
}
