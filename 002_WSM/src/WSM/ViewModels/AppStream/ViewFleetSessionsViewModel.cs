using Models;

namespace WSM.ViewModels.AppStream;

/// <summary>
/// The active sessions of one fleet.
/// </summary>
public class ViewFleetSessionsViewModel
{
    public string FleetName { get; set; }

    public string Account { get; set; }

    public string Region { get; set; }

    public List<AppStreamSession> Sessions { get; set; }
}
