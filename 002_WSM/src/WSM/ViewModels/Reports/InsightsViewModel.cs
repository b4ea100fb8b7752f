/*
 * Carries the cost optimiser and geolocation feature flags to the insights view.
 */
namespace WSM.ViewModels.Reports;

public class InsightsViewModel
{
    public bool IsCostOptimiserEnabled { get; set; }

    public bool GeoLocationEnabled { get; set; }
}
