/*
 * Summarises one detected anomaly: when, which metric, severity text, nullable observed, baseline
 * and score values, and raw evidence JSON.
 */
using System;

namespace Models.Dto;

public class AnomalyAlertSummary
{
    public long Id { get; set; }
    public DateTime DetectedUtc { get; set; }
    public string Metric { get; set; }
    public string Severity { get; set; }
    public decimal? Observed { get; set; }
    public decimal? BaselineCenter { get; set; }
    public decimal? Score { get; set; }
    public string EvidenceJson { get; set; }
}
