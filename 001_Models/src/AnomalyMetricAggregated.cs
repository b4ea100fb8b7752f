/*
 * Entity holding percentile, minimum and maximum statistics for one metric of one instance,
 * aggregated over the window that starts at WindowStartUtc.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    /// <summary>
    /// One row per instance, metric and window start. The indexes, including the covering index on
    /// that logical key, are configured in WsmContext.
    /// </summary>
    public class AnomalyMetricAggregated {
        [Key]
        public long Id { get; set; }

        [StringLength(250)]
        public string InstanceId { get; set; }

        public DateTime WindowStartUtc { get; set; }

        [StringLength(32)]
        public string MetricName { get; set; }

        /// <summary>
        /// Every decimal statistic is stored with 18 digits, 2 of them after the point, so finer
        /// values don't keep their extra digits.
        /// </summary>
        [Precision(18, 2)]
        public decimal P50 { get; set; }

        [Precision(18, 2)]
        public decimal P90 { get; set; }

        [Precision(18, 2)]
        public decimal P95 { get; set; }

        [Precision(18, 2)]
        public decimal P99 { get; set; }

        [Precision(18, 2)]
        public decimal Min { get; set; }

        [Precision(18, 2)]
        public decimal Max { get; set; }

        /// <summary>
        /// Sum and Delta are nullable, unlike the other statistics, so a row can omit them.
        /// </summary>
        [Precision(18, 2)]
        public decimal? Sum { get; set; }

        public int SampleCount { get; set; }

        [Precision(18, 2)]
        public decimal? Delta { get; set; }

        [StringLength(250)]
        public string Unit { get; set; }

        public string ExtraJson { get; set; }

        public DateTime CreatedUtc { get; set; }
    }
}
