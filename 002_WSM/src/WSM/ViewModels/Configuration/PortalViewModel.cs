/*
 * One flat object for the portal section's form: flags default to false, strings to null, and each
 * nullable number stays null when its box is left empty.
 */
namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// The portal (enterprise) section of the settings page: sign-in, self-service, scheduler,
    /// reporting, proxy, Entra, litigation hold and logging settings.
    /// </summary>
    public class PortalViewModel
    {
        /// <summary>
        /// ClientId, ClientSecret and Authority go with OIDCAuthentication, but the model does not
        /// require them when the flag is set.
        /// </summary>
        public bool OIDCAuthentication { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Authority { get; set; }
        public string LoginButtonName { get; set; }
        public bool DisableLogin { get; set; }
        /// <summary>
        /// Null when blank rather than 0, like the other nullable counts below.
        /// </summary>
        public int? SessionTimeout { get; set; }
        public bool GlobalEncryptedCookies { get; set; }
        public string PortalURL { get; set; }

        public bool DisableSelfService { get; set; }
        public bool UserChangePassword { get; set; }
        public bool UserRestore { get; set; }
        public bool UserMigrate { get; set; }
        public bool UserRebuild { get; set; }

        public bool DisableScheduler { get; set; }
        public bool ActivityReporting { get; set; }
        public string ReportEmail { get; set; }
        public int? RetentionDays { get; set; }
        public int? BufferActivityQueue { get; set; }
        public int? BufferStatQueue { get; set; }
        public int? LogRemovalDays { get; set; }
        public bool ShowAuditLog { get; set; }
        public int? EventsToDisplay { get; set; }
        public bool SendDiagnostics { get; set; }
        public bool GeoLocationEnabled { get; set; }
        public string RdsDatabaseName { get; set; }

        public bool UseSystemProxy { get; set; }
        public string ProxyAddress { get; set; }

        public bool EntraEnabled { get; set; }
        public bool IntuneEnabled { get; set; }
        public string EntraTenantId { get; set; }
        public string EntraClientId { get; set; }
        public string EntraSecret { get; set; }

        /// <summary>
        /// Litigation hold: an on flag, a daily-check flag and its secret, each bound exactly as
        /// entered.
        /// </summary>
        public bool EnableLitigationHold { get; set; }
        public bool EnableLitigationHoldDailyCheck { get; set; }
        public string LitigationHoldSecret { get; set; }
    }
}
