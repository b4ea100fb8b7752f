using Models;
using Models.Dto;

namespace WSM.ViewModels.AppStream;

/// <summary>
/// One fleet's usage for the month that holds Date: its capacity history and each user's session
/// time and cost.
/// </summary>
public class AppStreamSessionUsageViewModel
{
    public DateTime? Date { get; set; }

    public string FleetName { get; set; }

    public string Account { get; set; }

    public string Region { get; set; }

    public decimal? DiscountPercentage { get; set; }

    public CustomSettings CustomSettings { get; set; }

    public List<FleetUsage> FleetHistory { get; set; }

    public List<AppStreamUserSessionUsage> FleetUsagePerUser { get; set; }
}
