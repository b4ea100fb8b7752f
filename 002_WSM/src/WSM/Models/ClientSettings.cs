/*
 * Groups ten independent boolean flags for different settings areas into one object. The flags
 * have no logic or links between them.
 */
namespace Models
{
    public class ClientSettings
    {
        /// <summary>
        /// Every flag is a plain auto-property with no initializer, so a newly constructed instance
        /// starts with all ten set to false.
        /// </summary>
        public bool AllowUserSettingsActiveDirectory { get; set; }
        public bool AllowUserSettingsWorkSpaces { get; set; }
        public bool AllowUserWorkSpacesWeb { get; set; }
        public bool AllowUserSettingsWorkSpacesPools { get; set; }
        public bool AllowUserSettingsAws { get; set; }
        public bool AllowUserSettingsRemoteService { get; set; }
        public bool AllowUserSettingsApps { get; set; }
        public bool AllowUserSettingsEnterprise { get; set; }
        public bool AllowUserSettingsClient { get; set; }
        public bool AllowUserSettingsAccount { get; set; }
    }
}
