using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace WSM.Tests.Web;

/// <summary>
/// The program's own start (Program.cs) over a PostgreSQL database of the test's own, with the
/// licence stand-in's address as the licensing server.
/// </summary>
public class WsmFactory : WebApplicationFactory<Program>
{
    protected virtual string Database => "wsm_test_web";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        var connection = (Environment.GetEnvironmentVariable("WSM_TEST_PG") ?? "").Replace("Database=wsm_test", "Database=" + Database);
        builder.UseEnvironment("Production");
        builder.UseSetting("DatabaseProvider", "PostgreSql");
        builder.UseSetting("DatabaseSettings:ConnectionString", connection);
        builder.UseSetting("AppInfo:LicensingUrl", Environment.GetEnvironmentVariable("AppInfo__LicensingUrl") ?? "http://127.0.0.1:9");
    }
}
