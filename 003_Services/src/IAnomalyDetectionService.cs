/*
 * Declares the anomaly alert workflow. Alerts can be acknowledged or closed one at a time, which
 * records the acting user and returns the updated alert, or acknowledged, closed and suppressed in
 * bulk. Suppressors can be managed, and points, alert points and statistics can be read per
 * instance and cutoff time. The Run methods and the cleanup job cover aggregating statistics,
 * updating baselines and cohorts, and running detection.
 */
using Models;
using Models.AnomalyDetection;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Services
{
    public interface IAnomalyDetectionService
    {
        Task<AnomalyAlert> AcknowledgeAlert(long id, string username);
        Task BulkAcknowledgeAsync(BulkAnomalyActionRequest request);
        Task BulkCloseAsync(BulkAnomalyActionRequest request);
        Task BulkSuppressAsync(BulkAnomalyActionRequest request);
        Task CleanupAlertsJob();
        Task<AnomalyAlert> CloseAlert(long id, string username);
        /// <summary>
        /// Attaches a suppressor to the anomaly with the given id. The parameter name is spelled as
        /// declared.
        /// </summary>
        Task CreateSuppressor(long AnomoloyId, AnomalySuppressor entity);
        Task DeleteSuppressor(int id);
        /// <summary>
        /// Detection can be cancelled through ct, and the call yields an integer result.
        /// </summary>
        Task<int> DetectNewAnomaliesAsync(CancellationToken ct = default);
        Task<List<AnomalyAlertPointDto>> FetchAnomalyAlertPointsAsync(string instanceId, DateTime cutoff);
        Task<List<AnomalyPointDto>> FetchAnomalyPointsAsync(string instanceId, DateTime cutoff);
        Task<AnomalyDirectoryWorkspaceDto> FetchAnomalyStatsAsync(AnomalyDirectoryWorkspaceDto filter);
        Task<List<AnomalySuppressorListDto>> FetchAnomalySuppressorsAsync();
        /// <summary>
        /// The nullable return means a lookup can find no workspace.
        /// </summary>
        Task<DirectoryWorkspace?> FetchAnomalyWorkSpace(string workSpaceId);
        Task<List<AnomalyListItemDto>> FetchWorkspaceAnomalyStatsAsync(string instanceId);
        Task RunAggregateStatsAsync();
        Task RunDetectAnomaliesAsync();
        Task RunUpdateBaselinesAsync();
        Task RunUpdateCohortsAsync();
    }
}
