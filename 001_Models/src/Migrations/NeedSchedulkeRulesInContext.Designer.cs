#pragma warning disable 1591

namespace Models.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::Models.Context.WsmContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260115145349_NeedSchedulkeRulesInContext")]
    public partial class NeedSchedulkeRulesInContext : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
