using Amazon.WorkSpaces;
using Models;
using Directory = Models.Directory;

namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// One auto-provision profile as added or edited, with the accounts, directories, regions,
    /// bundles, running modes and tags it can choose from. SelectedDirectoryIds is used when the
    /// profile spans several directories.
    /// </summary>
    public class EditProfileViewModel
    {
        public AutoProvision Profile { get; set; }
        public List<AWSAccount> Accounts { get; set; }
        public List<Directory> Directories { get; set; }
        public List<Region> Regions { get; set; }
        public List<Bundle> Bundles { get; set; }
        public List<RunningMode> Modes { get; set; }
        public List<AutoProvisionTag> Tags { get; set; }
        public List<TagName> TagNames { get; set; }
        public List<string> SelectedDirectoryIds { get; set; }
        public bool AutoDelete { get; set; }
        public bool EntraEnabled { get; set; }
    }
}
