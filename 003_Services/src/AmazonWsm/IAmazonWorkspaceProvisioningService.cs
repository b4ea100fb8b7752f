/*
 * Declares auto-provisioning entry points: three parameterless batch tasks, plus one per-user call
 * that takes an open WsmContext and an optional email defaulting to null.
 */
#region Using Directives

using System.Collections.Generic;
using System.Threading.Tasks;
using Models.Context;

#endregion

namespace Services.AmazonWsm;

/// <summary>
///     Provisioning of workspaces for auto provisioning
/// </summary>

public interface IAmazonWorkspaceProvisioningService
{
    Task AutoProvision();

    Task<string> AutoProvisionWorkSpace(string samaccount, string directoryId, List<string> directoryid,
        string bundleid, string mode, bool root, bool user, int id, WsmContext db,string email = null);

    Task CreateMMR();

    Task TerminateAutoProvision();
}
