using System;
using WSM.ViewModels.Options;

namespace WSM.ViewModels.Configuration
{
    public class SettingsViewModel
    {
        public Settings? Settings { get; set; } // Allow Settings to be null for use in partial views where the parent view does not have a Settings container
        public WsmEngineOptions? WsmEngineOptions { get; set; }

        public LicenseViewModel Licensing { get; set; }
        public PortalViewModel Portal { get; set; }
        public ActiveDirectoryViewModel ActiveDirectory { get; set; }
        public AmazonWebServicesViewModel Aws { get; set; }
        public RemoteServiceAccountViewModel RemoteService { get; set; }
        public SmtpViewModel Smtp { get; set; }
        public ApplicationsViewModel Apps { get; set; }
        public AutoChangeComputeTypeViewModel AutoChangeComputeType { get; set; }

        /// <summary>
        /// Not nullable, so an unassigned or unbound value reads as Guid.Empty, not null.
        /// </summary>
        public Guid UserId {  get; set; }
        public bool Update { get; set; }

    }
}
