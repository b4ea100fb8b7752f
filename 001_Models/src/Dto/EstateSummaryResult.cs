using System;

namespace Models.Dto;

/// <summary>
/// Estate-wide count result used when the user asks a "how many workspaces are X"
/// question, handed back to the chat UI alongside the natural-language answer.
/// </summary>
public class EstateSummaryResult
{
    public string Metric { get; set; }
    /// <summary>
    /// Value is nullable, so a result can carry an Error without a count.
    /// </summary>
    public int? Value { get; set; }
    public string Error { get; set; }
    public DateTime TimestampUtc { get; set; }
}
