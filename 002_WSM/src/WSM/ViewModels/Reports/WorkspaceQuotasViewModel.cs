using Models;

namespace WSM.ViewModels.Reports;

/// <summary>
/// The WorkSpaces service limits: one metric per account, region and compute type.
/// </summary>
public class WorkspaceQuotasViewModel
{
    public List<ServiceQuotaMetric> Quotas { get; set; }
}
