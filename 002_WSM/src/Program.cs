using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Helpers;
using WSM.Configuration;

// The database is chosen by "DatabaseProvider": SqlServer (the default, with its migrations) or
// PostgreSql (the schema is created from the model at start).
var builder = WebApplication.CreateBuilder(args);

var databaseSettings = builder.Configuration.GetSection("DatabaseSettings").Get<DatabaseSettings>() ?? new DatabaseSettings();
var usePostgreSql = string.Equals(builder.Configuration["DatabaseProvider"], "PostgreSql", StringComparison.OrdinalIgnoreCase);
if (usePostgreSql)
{
    // The code writes local DateTime values; this keeps them writable to timestamp columns.
    AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
}

AppInfo.LicensingUrl = builder.Configuration["AppInfo:LicensingUrl"];

builder.Services.AddSingleton(databaseSettings);
builder.Services.AddDbContextFactory<WsmContext>(options =>
{
    if (usePostgreSql)
        options.UseNpgsql(databaseSettings.ConnectionString, x => x.UseNetTopologySuite());
    else
        options.UseSqlServer(databaseSettings.ConnectionString, x => x.UseNetTopologySuite());
});
builder.Services.AddDbContext<WsmContext>(options =>
{
    if (usePostgreSql)
        options.UseNpgsql(databaseSettings.ConnectionString, x => x.UseNetTopologySuite());
    else
        options.UseSqlServer(databaseSettings.ConnectionString, x => x.UseNetTopologySuite());
}, ServiceLifetime.Scoped, ServiceLifetime.Singleton);

builder.Services.AddIdentity<WsmUser, WsmRole>()
    .AddEntityFrameworkStores<WsmContext>()
    .AddDefaultTokenProviders();

builder.Services.AddControllersWithViews();

var app = builder.Build();

if (usePostgreSql)
{
    await using var db = await app.Services.GetRequiredService<IDbContextFactory<WsmContext>>().CreateDbContextAsync();
    await db.Database.EnsureCreatedAsync();
}

app.UseStaticFiles();
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");

app.Run();

public partial class Program;
