/*
 * Carries an admin flag and a Days count that starts at 0.
 */
using Models;

namespace WSM.ViewModels
{
    public class WorkspaceViewModel
    {
        private List<DirectoryWorkspace> Workspaces { get; set; }
        public bool IsValidAdmin { get; set; }
        public int Days { get; set; } = 0;
    }
}
