/*
 * Entity describing one application offered to users: its group, name, icon as text, launch
 * command and path, licence counts and guids, upgrade details and version, and flags for which
 * kinds of desktop it serves.
 */
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class AvailableApp {
        [Key]
        public int Id { get; set; }

        [StringLength(100)]
        public string AppGroup { get; set; }

        /// <summary>
        /// Has no length limit, unlike the names, so the icon text is stored in full.
        /// </summary>
        public string AppIconB64 { get; set; }

        [StringLength(100)]
        public string AppName { get; set; }

        public bool CloudplayerApp { get; set; }

        public bool DynamicApp { get; set; }

        public int? ExpirationPeriod { get; set; }

        [StringLength(100)]
        public string GroupName { get; set; }

        public string LaunchCmd { get; set; }

        public string LaunchPath { get; set; }

        public int? LicenseCount { get; set; }

        public string LicenseGuid { get; set; }

        public string SourceFile { get; set; }

        [StringLength(100)]
        public string Type { get; set; }

        public string UpgradeLicenseGuid { get; set; }

        public string UpgradeType { get; set; }

        public string UpgradeUrl { get; set; }

        public int? UseCount { get; set; }

        public string Version { get; set; }

        public bool WorkSpaceApp { get; set; }
    }
}
