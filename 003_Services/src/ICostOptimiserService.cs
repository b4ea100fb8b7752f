/*
 * Read-only cost reporting: summaries and highlights, history per metric, per-user hour,
 * recommendation, efficiency and monthly data, and paginated analysis hours.
 */
using System;
using System.Collections.Generic;
using Models;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;

namespace Services
{
    public interface ICostOptimiserService
    {
        Task<AnalyserSummary> AnalyserSummary();
        Task<bool> CheckCostOptimiserForDirectory(string directory);
        Task<CostHistory> CostHistory(string metric);
        Task<List<CostSummary>> CostSummary();
        Task<CostSummaryHighlight> CostSummaryHighlight();
        Task<WsmPaginatedResponse<CostOptimisationHoursDto>> GetAnalysisHourData(CostOptimiserDataRequest request);
        Task<List<CostOptimisationRecommendationDto>> GetAnalysisRecommendationData(string username);
        Task<List<CostOptimiserEfficiencyStat>> GetComputeStats(string username);
        /// <summary>
        /// Groups the month's calculated cost lines by the key the selector returns. The overload
        /// below also takes a predicate over the same lines.
        /// </summary>
        Task<List<CostBreakdownLine>> GetCostBreakdown(DateTime endOfMonth, Func<CalculatedCostSummaryLine, string> groupBySelector);
        Task<List<CostBreakdownLine>> GetCostBreakdown(DateTime endOfMonth, Func<CalculatedCostSummaryLine, bool> filterBySelector, Func<CalculatedCostSummaryLine, string> groupBySelector);
        Task<List<CostOptimiserEfficiencyStat>> GetEfficiencyStats(string username);
        Task<List<CostOptimiserMonthCost>> GetMonthlyCost(string username);
    }
}
