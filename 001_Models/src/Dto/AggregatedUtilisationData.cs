namespace Models.Dto;

/// <summary>
/// Data object with usage metrics
/// </summary>
public class AggregatedUtilisationData
{
    public DateTime Date { get; set; }

    public DateTime Timestamp { get; set; }
    
    /// <summary>
    /// Utilization is a whole-number long, so fractional readings cannot be held.
    /// </summary>
    public long Utilization { get; set; }
                                
    public string Type { get; set; }

    public string Extremum { get; set; }
}
