/*
 * Declares the read side of a provisioning dashboard: one call returns the whole dashboard view
 * model, and another returns a single workspace looked up by integer id.
 */
using Models.Dto.ProvisioningDashboard;

namespace Services;

public interface IProvisioningDashboardService
{
    Task<ProvisioningDashboardVm> GetDashboardAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The return type is nullable, so callers must check for null.
    /// </summary>
    Task<ProvisioningWorkspaceVm?> GetWorkspaceAsync(int id, CancellationToken cancellationToken = default);
}
