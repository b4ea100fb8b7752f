using System.Diagnostics;

namespace WSM.Helpers;

public class ApplicationRestarter
{
    /// <summary>
    /// Both instances run briefly side by side, because the new one starts before this one exits.
    /// </summary>
    public static void RestartApplication()
    {
        // Get the path to the current application executable
        var applicationPath = Process.GetCurrentProcess().MainModule.FileName;

        // Start a new instance of the application
        var startInfo = new ProcessStartInfo
        {
            FileName = applicationPath,
            UseShellExecute = true
        };

        Process.Start(startInfo);

        // Exit the current instance of the application
        Environment.Exit(0);
    }
}
