using Models.Dto;

namespace WSM.ViewModels.AppStream;

/// <summary>
/// The AppStream dashboard: fleets and stacks, users connected now, and sessions and cost for
/// today and the last seven days.
/// </summary>
public class AppStreamDashboardViewModel
{
    public AppStreamFleetStackCollection FleetStackCollection { get; set; }

    public int UsersConnected { get; set; }

    public int SessionsToday { get; set; }

    public int SessionsWeek { get; set; }

    public decimal PriceToday { get; set; }

    public decimal PriceWeek { get; set; }
}
