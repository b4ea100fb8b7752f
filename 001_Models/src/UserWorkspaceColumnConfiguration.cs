/*
 * Records which workspace columns one user wants, with one boolean per column, keyed by the user's
 * Guid. Each column flag has a WorkspaceExport attribute that gives its header text and an Order
 * from 1 to 27, which fixes the column sequence. DynamicTags is the only flag without such an
 * attribute.
 */
using Models.Attributes;
using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class UserWorkspaceColumnConfiguration {
        /// <summary>
        /// Because UserId is the key, there is one configuration row per user; a second row with
        /// the same Guid conflicts with the first.
        /// </summary>
        [Key]
        public Guid UserId { get; set; }

        /// <summary>
        /// The flag is named AccountId but points at WorkspaceDetails.Account through
        /// WorkspaceProperty; no other flag sets WorkspaceProperty.
        /// </summary>
        [WorkspaceExport(Header = "Account", WorkspaceProperty = nameof(WorkspaceDetails.Account), Order = 1)]
        public bool AccountId { get; set; }

        [WorkspaceExport(Header = "Region", Order = 2)]
        public bool Region { get; set; }

        [WorkspaceExport(Header = "Computer Name", Order = 3)]
        public bool ComputerName { get; set; }

        [WorkspaceExport(Header = "WorkSpace ID", Order = 4)]
        public bool WorkSpId { get; set; }

        /// <summary>
        /// The header "WorkSpace Type" is shown for the MmrDescription flag, so header text and
        /// property name need not match.
        /// </summary>
        [WorkspaceExport(Header = "WorkSpace Type", Order = 5)]
        public bool MmrDescription { get; set; }

        [WorkspaceExport(Header = "Registration Code", Order = 6)]
        public bool RegCode { get; set; }

        [WorkspaceExport(Header = "Username", Order = 7)]
        public bool Username { get; set; }

        [WorkspaceExport(Header = "Name", Order = 8)]
        public bool Name { get; set; }

        [WorkspaceExport(Header = "IP Address", Order = 9)]
        public bool IpAddress { get; set; }

        [WorkspaceExport(Header = "Compute Type", Order = 10)]
        public bool ComputeTypeName { get; set; }

        [WorkspaceExport(Header = "Running Mode", Order = 11)]
        public bool RunningMode { get; set; }

        [WorkspaceExport(Header = "Bundle ID", Order = 12)]
        public bool BundleId { get; set; }

        [WorkspaceExport(Header = "State", Order = 13)]
        public bool State { get; set; }

        [WorkspaceExport(Header = "Last Activity", Order = 14)]
        public bool LastActivity { get; set; }

        [WorkspaceExport(Header = "Directory ID", Order = 15)]
        public bool DirectoryId { get; set; }

        [WorkspaceExport(Header = "Updated", Order = 16)]
        public bool Updated { get; set; }

        [WorkspaceExport(Header = "Protocol", Order = 17)]
        public bool Protocol { get; set; }

        [WorkspaceExport(Header = "Agent", Order = 18)]
        public bool Agent { get; set; }

        [WorkspaceExport(Header = "Created Date", Order = 19)]
        public bool CreatedDate { get; set; }

        [WorkspaceExport(Header = "Unused Days", Order = 20)]
        public bool UnusedDays { get; set; }

        [WorkspaceExport(Header = "Reboot Time", Order = 21)]
        public bool RebootTime { get; set; }

        [WorkspaceExport(Header = "Root Volume", Order = 22)]
        public bool RootVolume { get; set; }

        [WorkspaceExport(Header = "User Volume", Order = 23)]
        public bool UserVolume { get; set; }

        [WorkspaceExport(Header = "Email", Order = 24)]
        public bool Email { get; set; }

        [WorkspaceExport(Header = "Auto Provisioned", Order = 25)]
        public bool AutoProvisioned { get; set; }

        [WorkspaceExport(Header = "Root Volume Encrypted", Order = 26)]
        public bool RootVolumeEncryptionEnabled { get; set; }

        [WorkspaceExport(Header = "User Volume Encrypted", Order = 27)]
        public bool UserVolumeEncryptionEnabled { get; set; }

        /// <summary>
        /// DynamicTags has no WorkspaceExport attribute, so it gets no header or Order from one and
        /// sits outside the numbered 1 to 27 sequence.
        /// </summary>
        public bool DynamicTags { get; set; }
    }
}
