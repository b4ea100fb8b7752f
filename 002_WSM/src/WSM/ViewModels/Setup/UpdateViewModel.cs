
/*
 * Carries portal configuration, latest version information and the current portal version string.
 */
namespace WSM.ViewModels.Setup;

public class UpdateViewModel
{
    public PortalConfiguration Configuration { get; set; }

    public SystemInformation LatestVersion { get; set; }

    public string PortalVersion { get; set; }

}
