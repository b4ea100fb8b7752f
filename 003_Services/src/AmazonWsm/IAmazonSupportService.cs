/*
 * Declares support checks on single workspaces. These cover status and readiness lookups by id
 * with account and region, usage-hour queries for a date, recording a summary into a WsmContext,
 * handling a workspace that is not found, and a secret lookup by name.
 */
#region using Directives

using System;
using System.Threading;
using System.Threading.Tasks;
using Models;
using Amazon.WorkSpaces.Model;
using Models.Context;
using Models.Dto;

#endregion

namespace Services.AmazonWsm;

public interface IAmazonSupportService
{
    Task<bool> CheckIfOkToRemove(string id);

    /// <summary>
    /// The return type is nested inside the AmazonSupportService class.
    /// </summary>
    Task<AmazonSupportService.WorkspaceUsageResult> GetHoursInUseAsync(string account, string region,
        string workspace, DateTime date, CancellationToken cancellationToken = default);

    Task<LitigationCredentials> GetLitigationSecret(string secretName);

    Task<Workspace> GetWorkSpace(string account, string region,
        string workspace);

    Task<bool> GetWorkSpaceReady(string id, string account, string region);

    Task<string> GetWorkSpaceStatus(string id, string account, string region);

    Task HandleWorkspaceNotFound(WsmContext db, string workspaceId);
    Task SummaryRecord(string account, string region, string workspace, DateTime date, DirectoryWorkspace ws,
        WsmContext db);
}
