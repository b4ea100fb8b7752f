#region Using Directives

using System.Threading;
using System.Threading.Tasks;

#endregion

namespace Services.AmazonWsm;

/// <summary>
///     Handles basic monitoring operations for lower level infrastructure
/// </summary>

public interface IAmazonWorkspaceMonitoringService
{
    Task CheckUnHealthy();

    Task<bool> TestConnection(string account, string region, string workspaceId);

    /// <summary>
    /// Both counts are synchronous, unlike the other members.
    /// </summary>
    int ScheduledTerminationCount();

    int WorkspaceAlertRecommendationCount();

    /// <summary>
    /// cancellationToken defaults to none, so the call cannot be cancelled unless a token is
    /// passed.
    /// </summary>
    Task GetAllHoursAsync(CancellationToken cancellationToken = default);
}
