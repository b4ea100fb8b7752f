using Models.Dto;

namespace WSM.ViewModels.AnomalyDetection;

/// <summary>
/// The anomaly alert list: the filter bound from the query string, and the matching alert lines.
/// </summary>
public class AnomalyIndexViewModel
{
    public string DirectoryId { get; set; }

    public string Metric { get; set; }

    public byte? Severity { get; set; }

    public byte? Status { get; set; }

    public DateTime? FromUtc { get; set; }

    public DateTime? ToUtc { get; set; }

    /// <summary>Starts empty, not null.</summary>
    public List<AnomalyIndexLineDto> Items { get; set; } = new();
}
