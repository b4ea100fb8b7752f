/*
 * Asynchronous yes/no checks: whether listed workspaces may move to a new bundle, and whether a
 * user or workspace is under litigation hold.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Services
{
    public interface IAmazonValidationService
    {
        Task<bool> CheckBundleMigrationValid(List<int> workspaceIds, string newBundle);
        Task<bool> CheckForLitigationHold(string username);
        Task<bool> CheckWorkSpaceForLitigationHold(string workSpaceId);
    }
}
