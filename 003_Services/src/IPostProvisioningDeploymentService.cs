/*
 * Deploys a profile to a managed node for an account, returning a ServiceResult and cancellable.
 */
using Models.Dto;

namespace Services
{
    public interface IPostProvisioningDeploymentService
    {
        Task<ServiceResult<DeployProfileResult>> DeployProfileToManagedNodeAsync(
            string accountId, DeployProfileRequest request, CancellationToken ct = default);
    }
}
