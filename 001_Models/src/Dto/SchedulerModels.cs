/*
 * View models for directory scheduling. The composite carries one directory schedule, its
 * workspace schedules, an optional directory list, and two lookups: scheduled directories and each
 * directory's next run time. Both lookups compare keys ignoring case. The list item holds the same
 * facts flattened for one directory.
 */
using System;
using System.Collections.Generic;

namespace Models.Dto
{
    public class DirectoryCompositeVm
    {
        public DirectorySchedule Directory { get; set; } = new DirectorySchedule();

        public List<WorkspaceSchedule> Workspaces { get; set; } = new List<WorkspaceSchedule>();

        public List<Directory>? DirectoryList { get; set; }
        public HashSet<string> ScheduledDirectories { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, DateTime> DirectoryNextRunsUtc { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Joins with "::", so accountId "111" and directoryId "d-1" give "111::d-1".
        /// </summary>
        public static string Key(string accountId, string directoryId) => accountId + "::" + directoryId;
    }


    public sealed class DirectoryListItemVm
    {
        public string AccountId { get; set; } = default!;
        public string DirectoryId { get; set; } = default!;
        public string DirectoryRegion { get; set; } = default!;
        public bool HasSchedule { get; set; }
        public DateTime? NextRunUtc { get; set; }
    }
}
