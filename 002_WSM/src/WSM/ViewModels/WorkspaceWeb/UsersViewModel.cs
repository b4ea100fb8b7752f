/*
 * Wraps a list of WorkspacesWebUser records for a user list view.
 */
using Models;
namespace WSM.ViewModels.WorkspaceWeb
{
    public class UsersViewModel
    {
        public List<WorkspacesWebUser> Users { get; set; }
    }
}
