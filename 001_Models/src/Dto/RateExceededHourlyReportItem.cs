/*
 * Every value is set by the caller except HourLabel, which is derived from the two bounds.
 */
using System;

namespace Models.Dto
{
    /// <summary>
    /// Hourly buckets of RateExceeded events, grouped by Account/Region/Service/Method.
    /// </summary>
    public class RateExceededHourlyReportItem
    {
        public DateTime HourStart { get; set; }   // UTC
        public DateTime HourEnd { get; set; }     // HourStart + 1h

        public string Account { get; set; } = null!;
        public string Region { get; set; } = null!;
        public string ServiceName { get; set; } = null!;
        public string MethodName { get; set; } = null!;

        public int Count { get; set; }

        public string HourLabel
        {
            // Escaping the colon keeps it literal. With HourStart 14:00 and HourEnd 15:00 the
            // label is "14:00 - 15:00". The date is not shown, so labels from different days look
            // alike.
            get { return $"{HourStart:HH\\:mm} - {HourEnd:HH\\:mm}"; }
        }
    }
}
