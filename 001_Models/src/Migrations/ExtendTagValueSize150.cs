using Microsoft.EntityFrameworkCore.Migrations;

namespace Models.Migrations
{
    public partial class ExtendTagValueSize150 : Migration
    {
    }
}
