using Microsoft.EntityFrameworkCore.Migrations;

namespace Models.Migrations
{
    public partial class addedentraconfig : Migration
    {
    }
}
