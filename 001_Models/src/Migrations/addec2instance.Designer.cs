#pragma warning disable
using Microsoft.EntityFrameworkCore.Migrations;

namespace Models.Migrations
{
    public partial class addec2instance : Migration
    {
    }
}
