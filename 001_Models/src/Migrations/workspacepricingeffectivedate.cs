using Microsoft.EntityFrameworkCore;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;



#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    public partial class workspacepricingeffectivedate : Migration
    {
    }
}
