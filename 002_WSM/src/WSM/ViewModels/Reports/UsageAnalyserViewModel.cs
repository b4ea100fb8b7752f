using Models;

namespace WSM.ViewModels.Reports;

public class UsageAnalyserViewModel
{
    /// <summary>True when the Cost Optimiser is not in use.</summary>
    public bool DryRun { get; set; }

    public List<Hours> Hours { get; set; }

    public List<Hours> Recommendations { get; set; }
}
