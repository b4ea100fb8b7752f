namespace Models.Dto;

/// <summary>
/// A workspace flagged by its processor (AP) and memory (AM) use. Id is the
/// DirectoryWorkspaceId and PerformanceEvents its alert count.
/// </summary>
public class UnderperformingDetail
{
    public int Id { get; set; }

    public string WorkSpaceId { get; set; }

    public string UserName { get; set; }

    public string ComputeType { get; set; }

    public double? AP { get; set; }

    public double? AM { get; set; }

    public int? PerformanceEvents { get; set; }
}
