/*
 * Registers an EF Core migration for WsmContext, identified and ordered among the others by the
 * timestamped id in its Migration attribute.
 */
namespace Models.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Models.Context.WsmContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20241217113843_added-session-pricing-properties")]
    public partial class addedsessionpricingproperties : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// EF Core creates the migration through this public parameterless constructor.
        /// </summary>
        public addedsessionpricingproperties() { }
    }
}
