using Amazon.DirectoryService.Model;
using Amazon.DirectoryService;
using Microsoft.Extensions.Logging;
using Models.Status;
using Models.Dto;
using Amazon.WorkSpaces.Model;
using Amazon.WorkSpaces;
using System.Text.Json;

namespace Services;

/// <summary>
/// Defines methods for performing status checks on accounts and directories.
/// </summary>
/// <remarks>The IStatusService interface provides asynchronous operations for verifying the state of accounts and
/// directories in a distributed environment. It is intended to be implemented by services responsible for monitoring and
/// reporting on the health or availability of these resources. All methods are non-blocking and suitable for use in
/// asynchronous workflows.</remarks>
public interface IStatusService
{
    /// <summary>
    /// Checks the account region.
    /// </summary>
    /// <param name="account">The account.</param>
    /// <param name="region">The region.</param>
    /// <returns></returns>
    Task<List<AccountRegionResponse>> AccountRegionCheck(string account, string region);

    /// <summary>
    /// Checks all accounts.
    /// </summary>
    /// <returns></returns>
    Task<List<AccountRegionResponse>> AccountsCheck();

    /// <summary>
    /// Checks the directories.
    /// </summary>
    /// <returns></returns>
    Task<List<DirectoryResponse>> DirectoriesCheck();

    /// <summary>
    /// Directories the region check.
    /// </summary>
    /// <param name="account">The account.</param>
    /// <param name="region">The region.</param>
    /// <param name="directoryId">The directory identifier.</param>
    /// <param name="directoryName">Name of the directory.</param>
    /// <returns></returns>
    Task<DirectoryResponse> DirectoryRegionCheck(string account, string region, string directoryId, string directoryName);

    /// <summary>
    /// Gets the account regions.
    /// </summary>
    /// <returns></returns>
    Task<List<AccountRegionItem>> GetAccountRegions();

    /// <summary>
    /// Gets the directory regions.
    /// </summary>
    /// <returns></returns>
    Task<List<DirectoryRegionItem>> GetDirectoryRegions();
}
