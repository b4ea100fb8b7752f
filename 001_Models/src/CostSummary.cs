/*
 * Entity summarising costs for one Month and Year. It holds actual, optimised and saving amounts,
 * counts of workspaces by billing and optimisation state, and hour totals.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class CostSummary {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// The three money fields are nullable and kept to 2 decimal places, so a month can lack a
        /// figure; the counts are plain ints that default to zero.
        /// </summary>
        [Precision(18, 2)]
        public decimal? ActualCost { get; set; }

        public int AutoChanged { get; set; }

        public int AutoStopHours { get; set; }

        public int ChangePending { get; set; }

        public int Disabled { get; set; }

        public int Hourly { get; set; }

        public string Message { get; set; }

        public int Month { get; set; }

        public int Monthly { get; set; }

        public int NotOptimised { get; set; }

        public bool Optimised { get; set; }

        [Precision(18, 2)]
        public decimal? OptimisedCost { get; set; }

        public int Orphaned { get; set; }

        [Precision(18, 2)]
        public decimal? Savings { get; set; }

        public int TotalHours { get; set; }

        public int Unused { get; set; }

        public int WorkSpaces { get; set; }

        public int Year { get; set; }
    }
}
