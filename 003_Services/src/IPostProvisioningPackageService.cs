/*
 * Lists, reads, creates and updates post-provisioning packages within one account. Single-item
 * calls wrap their outcome in ServiceResult, and creation returns the new Guid.
 */
using Models.Dto;

namespace Services
{
    public interface IPostProvisioningPackageService
    {
        Task<IReadOnlyList<PostProvisioningPackageListItemDto>> GetPackagesAsync(string accountId, CancellationToken ct = default);
        Task<ServiceResult<PostProvisioningPackageDto>> GetPackageAsync(string accountId, Guid id, CancellationToken ct = default);
        Task<ServiceResult<Guid>> CreatePackageAsync(string accountId, PostProvisioningPackageDto dto, CancellationToken ct = default);
        Task<ServiceResult> UpdatePackageAsync(string accountId, PostProvisioningPackageDto dto, CancellationToken ct = default);
    }
}
