using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace WSM.Tests.Web;

/// <summary>
/// The program's own start (Program.cs) over a PostgreSQL database of the test's own, with the
/// licence stand-in's address as the licensing server.
/// </summary>
public class WsmFactory : WebApplicationFactory<Program>
{
    protected virtual string Database => "wsm_test_web";

    /// <summary>Whether the program's Hangfire server runs the jobs it is given.</summary>
    protected virtual bool RunsJobs => false;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        var connection = (Environment.GetEnvironmentVariable("WSM_TEST_PG") ?? "").Replace("Database=wsm_test", "Database=" + Database);
        builder.UseEnvironment("Production");
        builder.UseSetting("DatabaseProvider", "PostgreSql");
        builder.UseSetting("DatabaseSettings:ConnectionString", connection);
        builder.UseSetting("AppInfo:LicensingUrl", Environment.GetEnvironmentVariable("AppInfo__LicensingUrl") ?? "http://127.0.0.1:9");
        // The recurring jobs are registered but not run: their work would change the AWS stand-in
        // that the tests share, in the middle of other tests.
        builder.ConfigureServices(services =>
        {
            foreach (var server in services.Where(d => !RunsJobs && d.ServiceType == typeof(IHostedService)
                         && (d.ImplementationFactory?.Method.DeclaringType?.Namespace ?? d.ImplementationType?.Namespace ?? "").StartsWith("Hangfire")).ToList())
            {
                services.Remove(server);
            }
        });
    }

    /// <summary>
    /// The hosts stay up until the test run ends: Hangfire's logging is process-wide and holds
    /// the logger of whichever host configured it last, so disposing one host mid-run would break
    /// the others' job calls.
    /// </summary>
    public override ValueTask DisposeAsync() => ValueTask.CompletedTask;

    protected override void Dispose(bool disposing)
    {
    }
}
