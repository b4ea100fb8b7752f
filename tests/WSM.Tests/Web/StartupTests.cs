/*
 * Checks that the web program starts correctly through WsmFactory. Every concrete controller and
 * SignalR hub in the program's assembly must be buildable from its service container. The library
 * and site scripts that the /Setup page links must be served. With a portal configuration row in
 * place and job processing on, Hangfire must register the recurring jobs and run one to Succeeded.
 * The first two tests share the class fixture's factory. The jobs test seeds its own database and
 * then starts a separate JobsFactory over it.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Hangfire;
using Hangfire.Storage;
using Microsoft.Extensions.DependencyInjection;
using Models;
using WSM.Tests.Database;

namespace WSM.Tests.Web;

public class StartupTests : IClassFixture<WsmFactory>
{
    private readonly WsmFactory _factory;

    public StartupTests(WsmFactory factory) => _factory = factory;

    [Fact]
    public void EveryControllerAndHubIsConstructedFromTheProgramsContainer()
    {
        // Types are built from a scope so that their scoped dependencies resolve as they would
        // inside a request.
        using var scope = _factory.Services.CreateScope();
        var failures = new List<string>();
        // Only concrete types deriving from ControllerBase or Hub are taken, because
        // ActivatorUtilities cannot instantiate an abstract base.
        foreach (var type in typeof(Program).Assembly.GetTypes().Where(t => !t.IsAbstract
                     && (typeof(ControllerBase).IsAssignableFrom(t) || typeof(Microsoft.AspNetCore.SignalR.Hub).IsAssignableFrom(t))))
        {
            try
            {
                // ActivatorUtilities resolves each constructor parameter from the scope. A failure
                // is recorded rather than thrown, so one run reports every broken type and not
                // just the first.
                ActivatorUtilities.CreateInstance(scope.ServiceProvider, type);
            }
            catch (Exception e)
            {
                // When a constructor throws, the error can arrive wrapped in
                // TargetInvocationException, so the inner exception's message is shown in that
                // case.
                failures.Add($"{type.Name}: {(e is TargetInvocationException t ? t.InnerException : e)?.Message}");
            }
        }

        Assert.True(failures.Count == 0, string.Join("\n", failures));
    }

    [Fact]
    public async Task ThePagesLibrariesAndSiteScriptThatTheLayoutLoadsAreServed()
    {
        using var client = _factory.CreateClient();
        var page = await client.GetStringAsync("/Setup");
        // Captures root-relative paths under /lib or /js from src or href attributes and stops
        // before any query string, so src="/js/site.js?v=1" yields /js/site.js.
        var files = Regex.Matches(page, "(?:src|href)=\"(/(?:lib|js)/[^\"?]+)").Select(m => m.Groups[1].Value).ToList();

        Assert.Contains("/lib/jquery/dist/jquery.min.js", files);
        Assert.Contains("/lib/@microsoft/signalr/dist/browser/signalr.min.js", files);
        Assert.Contains("/js/site.js", files);
        foreach (var file in files)
        {
            var response = await client.GetAsync(file);
            // Each linked file must answer with a success status and a non-empty body.
            Assert.True(response.IsSuccessStatusCode && (await response.Content.ReadAsByteArrayAsync()).Length > 0, file);
        }
    }

    [Fact]
    public async Task RecurringJobsAreRegisteredAtStartOnceThePortalIsConfiguredAndTheServerRunsThoseOnAwsApi()
    {
        await using (var db = WsmContextPostgresTests.CreateContext("wsm_test_jobs"))
        {
            // Dropping and recreating the database leaves exactly one configuration row, added
            // before the jobs host starts and reads it.
            await db.Database.EnsureDeletedAsync();
            await db.Database.EnsureCreatedAsync();
            db.PortalConfiguration.Add(new PortalConfiguration { Id = Guid.NewGuid(), ServiceUpdateFrequency = 15, ADPwd = "", ADUser = "", FQDN = "corp.example", NetBiosName = "CORP", Region = "eu-west-2" });
            await db.SaveChangesAsync();
        }

        // JobsFactory uses the same database name and turns RunsJobs on, so this host processes
        // Hangfire jobs.
        await using var factory = new JobsFactory();
        using var connection = factory.Services.GetRequiredService<JobStorage>().GetConnection();
        var jobs = connection.GetRecurringJobs().Select(x => x.Id).ToList();

        Assert.Contains("system-tasks", jobs);
        Assert.Contains("log-cleanup", jobs);
        Assert.Contains("check-tasks", jobs);

        // TriggerJob enqueues the recurring job at once and returns the new background job's id.
        // The loop then polls every 500 ms for up to 60 s, reading the state name of the first
        // history entry.
        var jobId = factory.Services.GetRequiredService<IRecurringJobManagerV2>().TriggerJob("process-temp-workspaces");
        var monitoring = factory.Services.GetRequiredService<JobStorage>().GetMonitoringApi();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        string state = null;
        while (state != "Succeeded" && DateTime.UtcNow < deadline)
        {
            await Task.Delay(500);
            state = monitoring.JobDetails(jobId).History.FirstOrDefault()?.StateName;
        }

        Assert.Equal("Succeeded", state);

        // The licence usage job runs once every four hours; turning scheduling off removes the AWS jobs.
        Assert.Equal("0 */4 * * *", connection.GetRecurringJobs().Single(x => x.Id == "system-tasks").Cron);
        Assert.Contains("update-pricing", connection.GetRecurringJobs().Select(x => x.Id));
        using (var scope = factory.Services.CreateScope())
        {
            // ITaskService is resolved from a scope. Passing true is what the check on the next
            // line expects to remove update-pricing.
            await scope.ServiceProvider.GetRequiredService<global::Services.ITaskService>().UpdateHangFireScheduling(true);
        }
        Assert.DoesNotContain("update-pricing", connection.GetRecurringJobs().Select(x => x.Id));
    }

    private sealed class JobsFactory : WsmFactory
    {
        protected override string Database => "wsm_test_jobs";

        protected override bool RunsJobs => true;
    }
}
