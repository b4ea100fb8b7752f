namespace Models.IntentEngine
{
    /// <summary>
    /// Relative holds a named range such as "last_24_hours", "last_7_days" or "last_30_days".
    /// </summary>
    public class TimeRangeIntent
    {
        public TimeRangeType Type { get; set; }
        public string Relative { get; set; }
    }

    public enum TimeRangeType
    {
        Relative
    }
}
