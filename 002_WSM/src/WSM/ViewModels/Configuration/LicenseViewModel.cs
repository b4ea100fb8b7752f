namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// The licensing section of the settings page: the licence key (the configuration id), the
    /// running version and whether a newer one exists, the expiry, and licences bought and in use.
    /// </summary>
    public class LicenseViewModel
    {
        public string Key { get; set; }
        public string Version { get; set; }
        public bool UpgradeAvailable { get; set; }
        public DateTime Expiry { get; set; }
        public int Purchased { get; set; }
        public int InUse { get; set; }
    }
}
