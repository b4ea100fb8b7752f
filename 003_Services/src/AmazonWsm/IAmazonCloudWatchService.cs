/*
 * Declares CloudWatch-backed reads: dashboard metrics, directory and workspace latency and launch
 * time, per-session and per-day workspace series, CloudWatch Logs queries against a
 * caller-supplied log group, and connection events. Latency and launch-time figures come either as
 * a single string or as GraphSeries lists for charting. Most members name their target by account
 * and region strings, but one LoginMetrics overload takes an already built IAmazonCloudWatch
 * instead. UpdateCloudWatchMetrics is the only member that takes no inputs and returns no result.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Amazon.CloudWatch;
using Models.Dto;
using Models.Dto.WorkSpaceLogEvent;
using Models.WorkspaceAdvisor;

#endregion

namespace Services.AmazonWsm;

public interface IAmazonCloudWatchService
{
    Task<CloudMetrics> DashboardMetrics();

    /// <summary>
    /// DirectoryLatency and DirectoryLatencyMetrics share the same four parameters. The first
    /// returns one string and the second a GraphSeries list, and DirectoryLaunchTime and
    /// DirectoryLaunchTimeMetrics pair up the same way.
    /// </summary>
    Task<string> DirectoryLatency(string account, string region, string dirid, string displayName);

    Task<List<GraphSeries>>
        DirectoryLatencyMetrics(string account, string region, string dirid, string displayName);

    Task<string> DirectoryLaunchTime(string account, string region, string dirid, string displayName);

    Task<List<GraphSeries>>
        DirectoryLaunchTimeMetrics(string account, string region, string dirid, string displayName);

    Task<CloudMetrics> DirectoryMetrics(string account, string region, string wsid);

    /// <summary>
    ///     Workspace Clients and versions for all provided regions/accounts
    /// </summary>
    /// <param name="account"></param>
    /// <param name="region"></param>
    /// <returns></returns>
    Task<List<WorkspaceClientVersionSummaryDto>> GetWorkspaceClientVersions(string account, string region,
        string logGroup);

    /// <summary>
    ///     Client Details for all workspaces
    /// </summary>
    /// <param name="account"></param>
    /// <param name="region"></param>
    /// <param name="logGroup"></param>
    /// <returns></returns>
    Task<List<WorkspaceClientDetailRow>> GetClientDetailsForAllAsync(string account, string region,
        string logGroup);

    /// <summary>
    ///     Client Details for workspaces filtered by version
    /// </summary>
    /// <param name="account"></param>
    /// <param name="region"></param>
    /// <param name="logGroup"></param>
    /// <param name="clientProduct"></param>
    /// <param name="platform"></param>
    /// <param name="clientVersion"></param>
    /// <returns></returns>
    Task<List<WorkspaceClientDetailRow>> GetClientDetailsForVersionAsync(string account, string region,
        string logGroup, string clientProduct, string platform, string clientVersion);

    Task<int> GetLatencyForAll();

    /// <summary>
    ///     Get all metrics
    /// </summary>
    /// <param name="request"></param>
    /// <param name="account"></param>
    /// <param name="region"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<IReadOnlyDictionary<string, MetricSeries>> GetMetricsAsync(
        WorkSpaceAdvisorRequest request, string account, string region,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// GetSessionMetricsAsync needs fleet, instance and session ids plus a date, unlike the
    /// workspace-level queries below, which take only a workspace id and a date.
    /// </summary>
    Task<List<GraphSeries>> GetSessionMetricsAsync(string account, string region, string fleetName,
        string instanceId, string sessionId, DateTime date);

    Task<List<GraphSeries>> GetWorkspaceLatencyAsync(string account, string region, string workspaceId,
        DateTime date);

    Task<List<GraphSeries>> GetWorkspaceLaunchTimeAsync(string account, string region, string workspaceId,
        DateTime date);

    Task<List<logevent>> GetWorkspaceLogEvents(string workspId, string account, string region, string logGroup);

    /// <summary>
    /// Of the two log-event reads, this one returns a single logevent where GetWorkspaceLogEvents
    /// returns a list, and only this one accepts a CancellationToken, which defaults to none.
    /// </summary>
    Task<logevent> GetWorkspaceLogSnapshotWithFallback(
        string workspId, string account, string region, string logGroup, CancellationToken ct = default);

    Task<List<GraphSeries>> GetWorkspaceMetricsAsync(string account, string region, string workspaceId,
        DateTime date);

    Task<List<GraphSeries>> GetWorkspacePacketLossAsync(string account, string region, string workspaceId,
        DateTime date);

    /// <summary>
    /// LoginMetrics is overloaded: this form identifies the target by account and region, while the
    /// next takes a caller-supplied IAmazonCloudWatch and only the workspace id.
    /// </summary>
    Task<List<CWConnectionEvent>> LoginMetrics(string account, string region, string wsid);

    Task<List<CWConnectionEvent>> LoginMetrics(
        IAmazonCloudWatch client,
        string wsid);

    Task UpdateCloudWatchMetrics();

    Task<string> WorkSpaceLatency(string account, string region, string wsid);

    Task<string> WorkSpaceLaunchTime(string account, string region, string wsid);
}
