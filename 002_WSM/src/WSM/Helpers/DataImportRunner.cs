/*
 * Runs a SQL migration script between two databases. Migration.sql is read from the content root.
 * Its {OldDatabase} and {NewDatabase} placeholders are replaced with names that have been checked
 * by EnsureSafeName. The whole text is then executed as one raw command on a context created from
 * the factory.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Models.Context;

namespace WSM.Helpers;

public class DataImportRunner
{

    private readonly IWebHostEnvironment _env;
    private readonly IDbContextFactory<WsmContext> _contextFactory;

    public DataImportRunner(IWebHostEnvironment env, IDbContextFactory<WsmContext> contextFactory)
    {
        _env = env;
        _contextFactory = contextFactory;
    }

    public async Task RunImportAsync(string oldDatabaseName, string newDatabaseName)
    {

        try
        {

            var filePath = Path.Combine(_env.ContentRootPath, "Migration.sql");
            // The context is disposed when the method exits, after the script has finished or
            // failed.
            using var db = _contextFactory.CreateDbContext();
            var content = await File.ReadAllTextAsync(filePath);
            // The names are substituted straight into SQL text, so the name check is the only
            // guard on what ends up in the script.
            content = content.Replace("{OldDatabase}", EnsureSafeName(oldDatabaseName)).Replace("{NewDatabase}", EnsureSafeName(newDatabaseName));

            await db.Database.ExecuteSqlRawAsync(content);

        }
        catch (Exception ex)
        {
            throw;
        }

    }

    private static string EnsureSafeName(string name)
    {
        // Allows only word characters and hyphens. Null or empty names skip the check and are
        // returned unchanged.
        if (!string.IsNullOrEmpty(name) && !Regex.IsMatch(name, @"^[\w-]+$"))
            throw new ArgumentException("Invalid database name.", nameof(name));
        return name;
    }

}
