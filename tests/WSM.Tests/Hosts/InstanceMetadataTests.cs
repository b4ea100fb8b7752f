/*
 * Tests how ContextSeed.SeedRegions picks its home region when no region variable is set. The test
 * clears those variables and points the metadata endpoint variable at a free loopback port. It
 * seeds once with nothing listening and expects us-east-1. It then serves a two-request IMDSv2
 * responder on that port and expects the zone "eu-west-3b" to become region "eu-west-3". The
 * original values of all four variables are restored in finally.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Models.Context;
using WSM.Data;
using WSM.Tests.Database;

namespace WSM.Tests.Hosts;

/// <summary>
/// The start's home region seed when no region variable is set: read from EC2 instance metadata
/// (IMDSv2) at the address the SDK's own setting names, else us-east-1. The environment is
/// process-wide, so this runs in the serial collection.
/// </summary>
[Collection("AWS stand-in")]
public class InstanceMetadataTests
{
    [Fact]
    public async Task HomeRegionComesFromTheMetadataZoneAndFallsBackWhenMetadataDoesNotAnswer()
    {
        var names = new[] { "WSMCORE_REGION", "AWS_REGION", "AWS_DEFAULT_REGION", "AWS_EC2_METADATA_SERVICE_ENDPOINT" };
        // Unset variables are saved as null, and restoring null removes them again.
        var saved = names.ToDictionary(n => n, Environment.GetEnvironmentVariable);
        var factory = new PostgresFactory("wsm_test_imds");
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        try
        {
            // All four are cleared first, then only the endpoint is set, so the region can come
            // only from metadata or the fallback.
            foreach (var name in names) Environment.SetEnvironmentVariable(name, null);
            Environment.SetEnvironmentVariable("AWS_EC2_METADATA_SERVICE_ENDPOINT", $"http://127.0.0.1:{port}");

            // Each seed recreates the database, so Regions holds just the one row that SeedRegions
            // writes.
            async Task<string> Seed()
            {
                await using (var db = factory.CreateDbContext())
                {
                    await db.Database.EnsureDeletedAsync();
                    await db.Database.EnsureCreatedAsync();
                }
                await ContextSeed.SeedRegions(factory);
                await using var read = factory.CreateDbContext();
                return (await read.Regions.SingleAsync()).SystemName;
            }

            // Nothing is listening on the port yet, so the metadata read fails and the seed falls
            // back to us-east-1.
            Assert.Equal("us-east-1", await Seed());

            using var metadata = new HttpListener();
            metadata.Prefixes.Add($"http://127.0.0.1:{port}/");
            metadata.Start();
            // Serves exactly two requests: the token PUT, then the zone GET. Any other request
            // gets a 401 with an empty body.
            var serving = Task.Run(async () =>
            {
                for (var i = 0; i < 2; i++)
                {
                    var context = await metadata.GetContextAsync();
                    var path = context.Request.Url!.AbsolutePath;
                    // The zone is returned only when the request carries the token from the PUT,
                    // so a passing test shows the session-token flow was used.
                    var body = context.Request.HttpMethod == "PUT" && path == "/latest/api/token" ? "session-token"
                        : path == "/latest/meta-data/placement/availability-zone" && context.Request.Headers["X-aws-ec2-metadata-token"] == "session-token" ? "eu-west-3b"
                        : null;
                    context.Response.StatusCode = body == null ? 401 : 200;
                    await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body ?? ""));
                    context.Response.Close();
                }
            });

            // "eu-west-3b" becomes "eu-west-3": the seed stores the zone without its trailing
            // letter.
            Assert.Equal("eu-west-3", await Seed());
            // Awaiting the responder surfaces any exception it raised, and confirms that both
            // requests arrived.
            await serving;
        }
        finally
        {
            foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
        }
    }
}
