/*
 * Filter inputs for the audit log report: search text and a date range.
 */
namespace WSM.ViewModels.Reports;

public class AuditLogViewModel
{
    public string Search { get; set; }

    public DateTime FromDate { get; set; }

    public DateTime ToDate { get; set; }
}
