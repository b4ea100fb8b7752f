
/*
 * Carries one report date and its hourly rate-exceeded items.
 */
namespace WSM.ViewModels.Reports;

public class RateThrottlingViewModel
{
    public DateTime ReportDate { get; set; }

    public List<RateExceededHourlyReportItem> Report { get; set; }
}
