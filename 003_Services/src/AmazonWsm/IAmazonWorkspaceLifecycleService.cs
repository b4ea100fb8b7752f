#region Using Directives

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon.WorkSpaces.Model;
using Models.Context;
using Models.Requests;

#endregion

namespace Services.AmazonWsm;

/// <summary>
///     Provides the functions to deal with workspaces that allow creation, destruction, stop/start, etc
/// </summary>

public interface IAmazonWorkspaceLifecycleService
{
    /// <summary>
    /// username is optional here and in several members below.
    /// </summary>
    Task AlwaysOn(int id, string username = ""

    );

    Task AutoDeleteWorkSpaces();

    Task AutoRebootAll();

    Task AutoStop(int id, string username = "");

    /// <summary>
    /// BootMove works with the caller's WsmContext; BootMoveWorkspace takes a samaccount instead.
    /// </summary>
    Task<string> BootMove(int id, WsmContext db);

    Task<string> BootMoveWorkspace(int id, string samaccount);

    Task ChangeAutoStopTime(int id, WsmContext db);

    Task ChangeToAlwaysOn(int id);

    Task ChangeToAutoStop(int id);

    Task ChangeWorkSpaceProtocol(int id, string username = ""
    );

    /// <summary>
    ///     Changes the type of a workspace
    /// </summary>
    /// <param name="workspaceid"></param>
    /// <param name="type"></param>
    /// <param name="username"></param>
    /// <returns></returns>
    Task<string> ChangeWorkSpaceType(int workspaceid, string type, string username = ""
    );

    /// <summary>
    /// Takes no arguments and reports a bool.
    /// </summary>
    Task<bool> CheckTasks();

    /// <summary>
    ///     Migrates a workspace to new image. If running also reboots the workspace after migration
    /// </summary>
    /// <param name="id"></param>
    /// <param name="bundleId"></param>
    /// <param name="username"></param>
    /// <returns></returns>
    Task<string> MigrateWorkspace(int id, string bundleId, string username = "");

    /// <summary>
    ///     Migrates a workspace to new image. If running also reboots the workspace after migration
    /// </summary>
    /// <param name="account"></param>
    /// <param name="region"></param>
    /// <param name="bundleId"></param>
    /// <param name="workspaceId"></param>
    /// <returns></returns>
    Task<MigrateWorkspaceResponse> MigrateWorkspace(string account,
        string region, string bundleId,
        string workspaceId);

    /// <summary>
    /// Takes the raw WorkSpaces request but reports only a bool.
    /// </summary>
    Task<bool> ModifyWorkspaceProperties(ModifyWorkspacePropertiesRequest request, string account,
        string region);

    /// <summary>
    ///     Reboots a batch of workspaces
    /// </summary>
    /// <param name="account"></param>
    /// <param name="region"></param>
    /// <param name="workSpaces"></param>
    /// <returns></returns>
    Task<string> RebootBatch(string account,
        string region,
        List<RebootRequest> workSpaces);

    Task<string> RebootWorkspace(int id);

    /// <summary>
    ///     Rebuild a workspace - this will delete and start from scratch will all the defaults
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    Task<string> RebuildWorkspace(int id);

    Task<string> RestoreWorkspace(int id);
    /// <summary>
    /// Schedules a workspace to be rebuilt
    /// </summary>
    /// <param name="id"></param>
    /// <param name="username"></param>
    /// <param name="overrideNoRebuild"></param>
    /// <returns></returns>
    Task ScheduleRebuildWorkspace(int id, string username, bool overrideNoRebuild);

    /// <summary>
    /// Unlike AlwaysOn and AutoStop, username is required here, and terminateDate sets when
    /// termination is scheduled.
    /// </summary>
    Task ScheduleTerminate(int id, string username

        , DateTime terminateDate
    );

    Task SendRebuildScheduled(WsmContext db, TemplatedCommunicationRequest request);

    /// <summary>
    /// Three StartWorkspace overloads by id: plain, with a username, or with the caller's
    /// WsmContext.
    /// </summary>
    Task<string> StartWorkspace(int id);

    Task<string> StartWorkspace(int id, string username);

    Task<string> StartWorkspace(int id, WsmContext db);

    /// <summary>
    ///     Starts a workspace so that it can be rebooted with minimal user interruption
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    Task<string> StartWorkspaceForReboot(int id);

    /// <summary>
    /// Two StopWorkspace overloads: plain, or with the caller's WsmContext.
    /// </summary>
    Task<string> StopWorkspace(int id);

    Task<string> StopWorkspace(int id, WsmContext db);

    Task<string> TerminateWorkspace(int id, string username
       );

    Task<bool> ResendWelcomeEmail(int directoryWorkSpaceId, string username);

    /// <summary>
    /// root and user are independent flags. SelectedProfile is nullable, so a profile need not be
    /// given.
    /// </summary>
    Task<string> CreateWorkspaceFromBundle(string samaccount, string createdBy, string directoryid,
        string bundleid, string mode, string email, bool root, bool user, int? SelectedProfile);

    /// <summary>
    /// This and LogIntuneEnrollment take only the workspace id.
    /// </summary>
    Task LogEntraJoin(int workspaceid
    );

    Task LogIntuneEnrollment(int workspaceid
    );
}
