using Models.Dto;

namespace Models.Helpers
{
    /// <summary>
    /// The running version and the licensing server's address. LicensingUrl is a setting: the
    /// start assigns it from configuration ("AppInfo:LicensingUrl").
    /// </summary>
    public static class AppInfo
    {
        public static string Version { get; } =
            typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        public static string LicensingUrl { get; set; }

        /// <summary>
        /// True when the licensing server names a version newer than this one.
        /// </summary>
        public static bool UpgradeAvailable(SystemInformation systemInformation)
        {
            if (systemInformation == null
                || !System.Version.TryParse(systemInformation.Version, out var latest)
                || !System.Version.TryParse(Version, out var current))
            {
                return false;
            }

            return latest > current;
        }
    }
}
