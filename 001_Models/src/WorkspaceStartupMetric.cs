/*
 * Stores one startup timing for a user's machine: profile, group policy, shell and total
 * milliseconds from a UTC baseline, indexed by compute type name and baseline.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace Models {
    [Index(nameof(ComputeTypeName), nameof(BaselineUtc), Name = "IX_WorkspaceStartup")]
    public class WorkspaceStartupMetric {
        public int Id { get; set; }
        public string ComputeTypeName { get; set; }
        public string Username { get; set; }
        public DateTime BaselineUtc { get; set; }
        public int ProfileMs { get; set; }
        public int GroupPolicyMs { get; set; }
        public int ShellMs { get; set; }
        public int TotalMs { get; set; }
        public string InstanceId { get; set; }
    }
}
