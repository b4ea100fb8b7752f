using Models;

namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// Posts the WorkSpaces list's column choices for one user.
    /// </summary>
    public class UserWorkspaceColumnConfigurationViewModel
    {
        public UserWorkspaceColumnConfiguration UserColumnConfiguration { get; set; }
    }
}
