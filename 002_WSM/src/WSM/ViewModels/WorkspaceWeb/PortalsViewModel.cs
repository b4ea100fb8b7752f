/*
 * Wraps a list of WorkspacesWebPortal records for a portal list view.
 */
using Models;

namespace WSM.ViewModels.WorkspaceWeb
{
    public class PortalsViewModel
    {
        public List<WorkspacesWebPortal> Portals { get; set; }
    }
}
