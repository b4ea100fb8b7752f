#region Using Directives

using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Amazon.WorkSpaces.Model;
using Amazon.WorkSpaces;
using Models;
using Models.Context;
using System;
using Models.Dto;

#endregion

namespace Services.AmazonWsm;

/// <summary>
///     Details of Workspaces
/// </summary>

public interface IAmazonWorkspaceDetailsService
{
    Task<List<Compute>> GetAvailableComputeTypes(string account, string region);

    Task<DescribeWorkspaceDirectoriesResponse> GetAwsDirectories(IAmazonWorkSpaces client, string account,
        string region);

    /// <summary>
    ///     Gets the connection status for all the requested workspaces
    /// </summary>
    /// <param name="wsid">List of workspaceids to get the status for </param>
    /// <param name="client">Existing client object for use in describing workspaces</param>
    /// <param name="delay">Optional delay</param>
    /// <returns>An enumerable of workspaceconnectionstatus</returns>
    Task<List<WorkspaceConnectionStatus>>
        GetConnectionStatus(List<string> wsid, IAmazonWorkSpaces client, int delay = 500);

    Task<List<WorkspaceBundle>> GetDefaultBundles(string account, string region);
    /// <summary>
    /// The only synchronous member, and it takes no account or region.
    /// </summary>
    DirectoryIpAvailability GetDirectoryIpAvailability();
    Task GetHoursInUse(string account, string region, string workspace, DateTime date, WsmContext db);

    /// <summary>
    /// Takes an existing client as well as the account and region.
    /// </summary>
    Task<List<WorkspaceImage>> GetImagesFromAccount(IAmazonWorkSpaces Client, string account,
        string region);

    /// <summary>
    ///     Gets details of a specific workspace
    /// </summary>
    /// <param name="account"></param>
    /// <param name="region"></param>
    /// <param name="workspaceId"></param>
    /// <returns></returns>
    Task<WorkspaceDetails> GetWorkspaceDetails(string account, string region,
        string workspaceId);

    /// <summary>
    /// filter is a Func, not an Expression, so Entity Framework cannot translate it to SQL. It
    /// defaults to null.
    /// </summary>
    Task<int> GetWorkSpaceStat(Func<DirectoryWorkspace, bool> filter = null);

    Task<WorkspaceStats> GetWorkspaceStats();

    /// <summary>
    /// byol is nullable, so callers can pass true, false or null.
    /// </summary>
    Task SetWorkSpaceByol(string bundleId, bool? byol, CancellationToken cancellationToken);
}
