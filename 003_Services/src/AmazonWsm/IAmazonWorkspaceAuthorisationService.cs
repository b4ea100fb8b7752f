/*
 * Declares lookups of the workspaces tied to an admin name, with one overload that takes an
 * existing WsmContext.
 */
#region Using Directives

using System.Threading.Tasks;
using Models.Context;
using Models;
using System.Collections.Generic;

#endregion

namespace Services.AmazonWsm;

public interface IAmazonWorkspaceAuthorisationService
{
    Task<List<DirectoryWorkspace>> WorkSpacesForAdmin(string adminName);

    Task<List<DirectoryWorkspace>> WorkSpacesForAdmin(WsmContext db, string adminName);
}
