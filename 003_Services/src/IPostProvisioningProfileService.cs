/*
 * Creates post-provisioning profiles and lists profiles and package picker entries (id and name)
 * for one account.
 */
using Models.Dto;

namespace Services
{
    public interface IPostProvisioningProfileService
    {
        Task<ServiceResult<Guid>> CreateProfileAsync(string accountId, CreateProfileRequest req, CancellationToken ct = default);
        Task<IReadOnlyList<(Guid Id, string Name)>> GetPackagesForPickerAsync(string accountId, CancellationToken ct = default);
        Task<IReadOnlyList<PostProvisioningProfileListItemDto>> GetProfilesAsync(string accountId, CancellationToken ct = default);
    }
}
