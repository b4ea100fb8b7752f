using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Models.Migrations
{
    public partial class addedlogremovalthreshold : Migration
    {
    }
}
