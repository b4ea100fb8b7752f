namespace Models.Dto;

/// <summary>
/// Monthly cost of one service over about the last 12 months. Message is "OK" only when the fetch
/// succeeded; otherwise YearView is left null.
/// </summary>
public class CostHistory
{
    public string Message { get; set; }

    /// <summary>
    /// Every service with cost in the period, so a caller can offer them as choices.
    /// </summary>
    public List<string> Metrics { get; set; }

    public List<YearView> YearView { get; set; }
}
