
/*
 * Carries cost optimisation recommendations, efficiency and compute stats, and monthly spend to
 * one view, with a search term and a DryMode flag.
 */
namespace WSM.ViewModels.Reports;

public class CostEstimatorViewModel
{
    public string Search { get; set; }

    public List<CostOptimisationRecommendationDto> Recommendations { get; set; }

    public List<CostOptimiserEfficiencyStat> Stats { get; set; }

    public List<CostOptimiserEfficiencyStat> Compute { get; set; }

    public List<CostOptimiserMonthCost> MonthlySpend { get; set; }

    public bool DryMode { get; set; }
}
