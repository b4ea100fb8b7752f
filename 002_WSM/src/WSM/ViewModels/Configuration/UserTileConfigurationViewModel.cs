using Models;

namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// Posts the admin page's tile choices for one user.
    /// </summary>
    public class UserTileConfigurationViewModel
    {
        public UserTileConfiguration TileConfiguration { get; set; }
    }
}
