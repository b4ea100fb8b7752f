/*
 * Builds WsmContext instances on PostgreSQL from the WSM_TEST_PG connection string, with the
 * database name swapped so each caller works in its own database. PostgresFactory hands out these
 * contexts to services that take an IDbContextFactory. The test drops and recreates one database,
 * saves a tag value together with a new tag name, then reads both back through a separate context.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;

namespace WSM.Tests.Database;

/// <summary>
/// The services' context factory over one test database on PostgreSQL.
/// </summary>
public sealed class PostgresFactory(string database) : IDbContextFactory<WsmContext>
{
    public WsmContext CreateDbContext() => WsmContextPostgresTests.CreateContext(database);
}

/// <summary>
/// Builds WsmContext's model on PostgreSQL (stubs/services.sh starts it and sets WSM_TEST_PG) and
/// round-trips rows through it.
/// </summary>
public class WsmContextPostgresTests
{
    public static WsmContext CreateContext(string database)
    {
        // AppContext switches are process-wide, so this setting applies to every context in the
        // test run, whichever one is built first.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        var connection = Environment.GetEnvironmentVariable("WSM_TEST_PG")
            ?? throw new InvalidOperationException("WSM_TEST_PG is not set: run the tests through stubs/test.sh.");
        var options = new DbContextOptionsBuilder<WsmContext>()
            .UseNpgsql(connection.Replace("Database=wsm_test", "Database=" + database), x => x.UseNetTopologySuite())
            .Options;
        return new WsmContext(options);
    }

    [Fact]
    public async Task ModelIsCreatedAndRowsRoundTrip()
    {
        await using (var db = CreateContext("wsm_test_model"))
        {
            // Dropping first removes rows from earlier runs, so SingleAsync below finds exactly
            // the one value saved here.
            await db.Database.EnsureDeletedAsync();
            await db.Database.EnsureCreatedAsync();
            db.TagValues.Add(new TagValue { Value = "Finance", TagName = new TagName { Name = "CostCentre", FixedValues = true } });
            await db.SaveChangesAsync();
        }

        // A second context makes the read come from the database rather than from the first
        // context's change tracker. Include loads the related TagName row.
        await using (var db = CreateContext("wsm_test_model"))
        {
            var value = await db.TagValues.Include(x => x.TagName).SingleAsync();
            Assert.Equal("Finance", value.Value);
            Assert.Equal("CostCentre", value.TagName.Name);
            Assert.True(value.TagName.FixedValues);
        }
    }
}
