using System;

namespace Models.Dto;

/// <summary>
/// Data model for determining duration of a Workspace Status.
/// </summary>
public class ActivityMetric
{
    public string ActivityType { get; set; }
    public DateTime ActivityStart { get; set; }
    /// <summary>
    /// The end time is ActivityStart plus Duration. For example, 09:00 plus 1.5 hours gives 10:30.
    /// </summary>
    public TimeSpan Duration { get; set; }
}
