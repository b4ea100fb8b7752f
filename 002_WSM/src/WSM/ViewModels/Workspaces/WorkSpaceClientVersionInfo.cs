namespace WSM.ViewModels.Workspaces;

/// <summary>
/// The latest WorkSpaces client release for one platform, as the licensing server's
/// api/information/clientversion answers in JSON.
/// </summary>
public class WorkSpaceClientVersionInfo
{
    /// <summary>Dotted version; its first three parts are compared with the installed client's.</summary>
    public string Version { get; set; }
}
