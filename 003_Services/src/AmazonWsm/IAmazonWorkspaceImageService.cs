/*
 * Declares workspace image and bundle operations, each addressed by account and region strings.
 * They cover BYOL checks, copying an image to a destination region, capturing an image from a
 * workspace, creating or updating bundles, and emailing when a copy finishes.
 */
#region Using Directives

using System.Threading.Tasks;
using Amazon.WorkSpaces.Model;
using Models;

#endregion

namespace Services.AmazonWsm;

/// <summary>
///     Provides the functions to deal with workspaces and images in services
/// </summary>

public interface IAmazonWorkspaceImageService
{
    Task<bool> CheckImageIsByol(string bundleId, string imageId, string account,
        string region);

    /// <summary>
    /// Takes the SDK Image model directly rather than separate ids, and returns a string.
    /// </summary>
    Task<string> CopyWorkspaceImage(string account, string destinationRegion,
        Image imageRequest);

    Task<string> CreateImageFromWorkspace(string workspaceId, string account, string region,
        string name, string description);

    Task CreateUpdatedWorkspaceImage(string account, string region, string id);

    Task<CreateWorkspaceBundleResponse> CreateWorkSpaceBundle(string account, string region,
        CreateWorkspaceBundleRequest request);

    Task EmailWhenCopyComplete(string imageId, string account, string region, string email);

    Task<bool> UpdateWorkspaceBundle(string bundleId, string imageId, string account,
        string region);
}
