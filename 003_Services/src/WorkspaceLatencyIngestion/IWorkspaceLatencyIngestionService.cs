/*
 * Declares a cancellable WorkSpace latency ingestion run that returns an integer result.
 */
namespace Services.WorkspaceLatencyIngestion;

public interface IWorkspaceLatencyIngestionService {

    Task<int> IngestAsync(CancellationToken ct = default);
}
