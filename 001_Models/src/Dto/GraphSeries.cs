namespace Models.Dto;

/// <summary>
/// A named line of points. Several series may share a Name when one metric is split at gaps in
/// its data.
/// </summary>
public class GraphSeries
{
    public string Name { get; set; }

    public List<GraphDataPoint> Points { get; set; } = new List<GraphDataPoint>();
}
