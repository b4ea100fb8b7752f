using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;
using Xunit;

namespace WSM.Tests.Migrations
{
    /// <summary>
    /// Checks the EF Core migrations in the Models assembly as a chain: ids unique and in order,
    /// both halves in every class, and the whole chain turned into SQL Server script without a
    /// server.
    /// </summary>
    public class MigrationChainTests
    {
        private static List<(Type Type, string Id)> MigrationTypes() =>
            typeof(WsmContext).Assembly.GetTypes()
                .Where(t => typeof(Migration).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (Type: t, Id: t.GetCustomAttribute<MigrationAttribute>()?.Id))
                .Where(x => x.Id != null)
                .ToList();

        [Fact]
        public void Migration_ids_are_unique_ordered_and_each_class_has_both_halves()
        {
            var migrations = MigrationTypes();
            Assert.NotEmpty(migrations);

            // A class without [Migration] is never applied.
            var unnamed = typeof(WsmContext).Assembly.GetTypes()
                .Where(t => typeof(Migration).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<MigrationAttribute>() == null)
                .Select(t => t.Name).ToList();
            Assert.True(unnamed.Count == 0, "Migrations without [Migration]: " + string.Join(", ", unnamed));

            var duplicates = migrations.GroupBy(m => m.Id).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            Assert.True(duplicates.Count == 0, "Duplicate migration ids: " + string.Join(", ", duplicates));

            var badIds = migrations.Where(m => !System.Text.RegularExpressions.Regex.IsMatch(m.Id, @"^\d{14}_.+$"))
                .Select(m => m.Id).ToList();
            Assert.True(badIds.Count == 0, "Ids not in yyyyMMddHHmmss_Name form: " + string.Join(", ", badIds));

            // EF applies migrations in ordinal order of their ids, so the timestamps must not repeat.
            var stamps = migrations.Select(m => m.Id.Substring(0, 14)).ToList();
            Assert.Equal(stamps.Count, stamps.Distinct().Count());

            foreach (var (type, id) in migrations)
            {
                var context = type.GetCustomAttribute<DbContextAttribute>();
                Assert.True(context?.ContextType == typeof(WsmContext), $"{type.Name} ({id}) lacks [DbContext(typeof(WsmContext))]");

                foreach (var half in new[] { "Up", "Down" })
                {
                    var method = type.GetMethod(half, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, new[] { typeof(MigrationBuilder) }, null);
                    Assert.True(method != null, $"{type.Name} ({id}) does not declare {half}");
                }
            }
        }

        [Fact]
        public void Whole_chain_generates_a_SqlServer_script_offline()
        {
            // A bare context on the SQL Server provider gives the SQL generator without building
            // WsmContext's model, whose GeoPoint columns need the NetTopologySuite plugin. No
            // connection is opened.
            var options = new DbContextOptionsBuilder()
                .UseSqlServer("Server=none")
                .Options;
            using var context = new DbContext(options);
            var generator = context.GetService<IMigrationsSqlGenerator>();

            var commands = new List<MigrationCommand>();
            foreach (var (type, id) in MigrationTypes().OrderBy(m => m.Id, StringComparer.Ordinal))
            {
                var migration = (Migration)Activator.CreateInstance(type)!;
                var up = generator.Generate(migration.UpOperations);
                var down = generator.Generate(migration.DownOperations);
                commands.AddRange(up);
                Assert.True(up.Count > 0 || migration.UpOperations.Count == 0, $"{id}: Up gave no SQL");
                Assert.True(down.Count > 0 || migration.DownOperations.Count == 0, $"{id}: Down gave no SQL");
            }

            var script = string.Join("\n", commands.Select(c => c.CommandText));
            Assert.Contains("CREATE TABLE [AspNetUsers]", script);
            // Required columns added to a table that holds rows need a default.
            Assert.Contains("ALTER TABLE [WsmLogs] ADD [RepeatCount] int NOT NULL DEFAULT 0;", script);
        }

        [Fact]
        public void Model_snapshot_matches_WsmContext_on_SqlServer()
        {
            // The snapshot is the newest target model; a model change without a migration shows
            // here. No connection is opened.
            var options = new DbContextOptionsBuilder<WsmContext>()
                .UseSqlServer("Server=none", x => x.UseNetTopologySuite())
                .Options;
            using var context = new WsmContext(options);

            Assert.False(context.Database.HasPendingModelChanges());
        }
    }
}
