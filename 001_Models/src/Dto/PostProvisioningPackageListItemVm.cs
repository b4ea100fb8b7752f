/*
 * Package row for a list that keeps installer type and detect mode as enum values, so the view
 * chooses how to show them.
 */
using System;

namespace Models.Dto
{
    public class PostProvisioningPackageListItemVm
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Version { get; set; }
        public InstallerTypeVm InstallerType { get; set; }
        public DetectModeVm DetectMode { get; set; }
        public bool IsEnabled { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }
}
