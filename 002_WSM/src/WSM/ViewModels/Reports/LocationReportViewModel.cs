
/*
 * Carries a country code, per-region location totals and cached IP location entries for one
 * report.
 */
namespace WSM.ViewModels.Reports;

public class LocationReportViewModel
{
    public string CountryCode { get; set; }

    public List<LocationRegionTotal> RegionSummary { get; set; }

    public List<IpLocationCacheDto> Locations { get; set; }
}
