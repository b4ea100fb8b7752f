using Models.Context;
#nullable disable

namespace Models.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(WsmContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20241128100420_config-volume-disk-space-threshold")]
    public partial class configvolumediskspacethreshold : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
