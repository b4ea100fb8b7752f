/*
 * Package row for a list, holding installer type and detect mode as text rather than the enum
 * values used by the view model row.
 */
using System;

namespace Models.Dto
{
    public class PostProvisioningPackageListItemDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Version { get; set; }

        // Keep these as ready-to-render strings
        public string? InstallerType { get; set; }
        public string? DetectMode { get; set; }

        public bool IsEnabled { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }
}
