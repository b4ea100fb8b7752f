/*
 * Wraps a list of WorkspacesPoolUser records for a pool user view.
 */
using Models;
namespace WSM.ViewModels.WorkspacesPools
{
    public class PoolUsersViewModel
    {
        public List<WorkspacesPoolUser> Users { get; set; }
    }
}
