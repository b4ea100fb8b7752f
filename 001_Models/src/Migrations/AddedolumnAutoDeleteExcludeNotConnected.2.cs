namespace Models.Migrations
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Models.Context;

    [DbContext(typeof(WsmContext))]
    [Migration("20251007080036_AddedolumnAutoDeleteExcludeNotConnected")]
    public partial class AddedolumnAutoDeleteExcludeNotConnected : Migration
    {
    }
}
