using Services.AmazonWsm;

namespace Services.WorkspaceLatencyIngestion;

/// <summary>
/// The latency fetch job. The work is AmazonCloudWatchService.GetLatencyForAll: one
/// InSessionLatency snapshot row per WorkSpace with data, for every account and region, gated and
/// sized by CustomSettings.LatencyFetchIntervalMinutes. Returns the rows saved.
/// </summary>
public class WorkspaceLatencyIngestionService(IAmazonCloudWatchService amazonCloudWatchService) : IWorkspaceLatencyIngestionService
{
    private readonly IAmazonCloudWatchService _amazonCloudWatchService = amazonCloudWatchService;

    public Task<int> IngestAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return _amazonCloudWatchService.GetLatencyForAll();
    }
}
