using Models.Dto;

namespace WSM.ViewModels.Workspaces;

/// <summary>
/// One CloudWatch metric drawn as a PNG chart. GraphSeries collects the series whose Name equals
/// CloudWatchName (ignoring case).
/// </summary>
public class MetricChartImageViewModel
{
    /// <summary>The heading the chart is shown under, e.g. Session, CPU, Volumes.</summary>
    public string Group { get; set; }

    public string CloudWatchName { get; set; }

    public string Title { get; set; }

    /// <summary>Image height in pixels.</summary>
    public int Height { get; set; }

    public string Unit { get; set; }

    public List<GraphSeries> GraphSeries { get; set; }

    /// <summary>The chart image, base64-encoded; empty when there are no points.</summary>
    public string Base64Png { get; set; }

    public bool HasImage { get; set; }
}
