/*
 * Holds two lists of Hours entries: hours and recommendations.
 */
using System.Collections.Generic;

namespace Models.Dto;

public class AnalyserSummary
{
    public List<Hours> Hours { get; set; }

    public List<Hours> Recommendations { get; set; }
}
