/*
 * Applies database migrations by running the efbundle.exe found in the content root with the given
 * connection string, returning "Complete" on exit code 0 and "Error: " plus standard output
 * otherwise.
 */
using System.Diagnostics;

namespace WSM.Helpers
{
public class MigrationRunner
{
    private readonly IWebHostEnvironment _env;

    public MigrationRunner(IWebHostEnvironment env)
    {
        _env = env;
    }

    public async Task<string> RunMigrationAsync(string connectionString)
    {
        var exePath = Path.Combine(_env.ContentRootPath, "efbundle.exe");

        var startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("--connection");
        // A null connection string is passed as an empty argument; ArgumentList quotes each entry
        // separately.
        startInfo.ArgumentList.Add(connectionString ?? string.Empty);

        using var process = new Process { StartInfo = startInfo };
        process.Start();

        // Standard error is drained concurrently with standard output so the child cannot block on
        // a full pipe.
        var errorTask = process.StandardError.ReadToEndAsync();
        string output = await process.StandardOutput.ReadToEndAsync();
        string error = await errorTask;

        await process.WaitForExitAsync();

        // The error text includes only standard output; standard error is read but not returned.
        return process.ExitCode == 0 ? "Complete" : $"Error: {output}"  ;
    }
}
}
