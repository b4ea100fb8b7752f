/*
 * Holds the StandByOverviewDto rows that the stand-by overview shows.
 */
using Models.Dto;

namespace WSM.ViewModels.Reports;

public class StandByOverviewViewModel
{
    public List<StandByOverviewDto> StandByOverviews { get; set; }
}
