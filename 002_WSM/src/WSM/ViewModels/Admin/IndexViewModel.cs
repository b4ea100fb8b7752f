using Models;
using Models.Dto;

namespace WSM.ViewModels.Admin;

/// <summary>
/// The admin dashboard: the user's tile layout, the portal configuration, database free space,
/// the user's error count and the terminations due.
/// </summary>
public class IndexViewModel
{
    public UserTileConfiguration TileConfiguration { get; set; }

    public PortalConfiguration Config { get; set; }

    public DatabaseDiskspaceResponse DatabaseDiskspace { get; set; }

    public int ErrorCount { get; set; }

    public int Terminations { get; set; }
}
