/*
 * Counts of primary, standby, excluded and missing workspaces for one directory and OU, with
 * detail lists for the missing and excluded ones.
 */
using System.Collections.Generic;

namespace Models.Dto
{
    /// <summary>
    /// Return class with information to display rehydration for workspace management page;
    /// </summary>
    public class StandByOverviewDto
    {
        public string? DirectoryId { get; set; } = null!;
        public string? DirectoryOu { get; set; } = null!;

        public int TotalPrimary { get; set; }
        public int TotalStandBy { get; set; }
        public int TotalExcluded { get; set; }
        public int TotalMissing { get; set; }

        /// <summary>
        /// Both lists start null rather than empty, so readers must check for null.
        /// </summary>
        public List<StandByDetailDto>? StandByMissing { get; set; }
        public List<StandByDetailDto>? StandByExcluded { get; set; }
    }

    public class StandByDetailDto
    {
        public string? Directory { get; set; } = null!;

        public string? WorkSpaceId { get; set; } = null!;

    }
}
