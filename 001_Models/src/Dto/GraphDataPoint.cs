namespace Models.Dto;

/// <summary>
/// One point of a time chart. A null YValue is a missing reading, which charts leave out.
/// </summary>
public class GraphDataPoint
{
    public DateTime XValue { get; set; }

    public double? YValue { get; set; }
}
