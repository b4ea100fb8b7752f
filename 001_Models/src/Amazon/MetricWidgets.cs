using System.Collections.Generic;

namespace Models.Amazon
{
    // CloudWatch GetMetricWidgetImage definitions. They are serialised as they stand, so the
    // property names are the lower-case keys CloudWatch reads.

    /// <summary>
    /// A time-series widget whose metric rows are all text: namespace, metric name, then
    /// dimension name and value pairs. The range runs from start to now.
    /// </summary>
    public class LatencyWidget
    {
        public string view { get; set; }
        public bool stacked { get; set; }
        public List<List<string>> metrics { get; set; }
        public int period { get; set; }
        public bool liveData { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public string start { get; set; }
        public string title { get; set; }
    }

    /// <summary>
    /// A time-series widget whose metric rows may hold objects (e.g. a rendering options object
    /// after the dimensions), with an explicit end of the range.
    /// </summary>
    public class LatencyWidget2
    {
        public string view { get; set; }
        public bool stacked { get; set; }
        public List<List<object>> metrics { get; set; }
        public int period { get; set; }
        public bool liveData { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public string start { get; set; }
        public string end { get; set; }
        public string title { get; set; }
    }

    /// <summary>
    /// A single-value widget; setPeriodToTimeRange makes the number summarise the whole range.
    /// </summary>
    public class LaunchWidget
    {
        public string view { get; set; }
        public bool stacked { get; set; }
        public List<List<string>> metrics { get; set; }
        public int period { get; set; }
        public bool singleValueFullPrecision { get; set; }
        public bool setPeriodToTimeRange { get; set; }
        public bool liveData { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public string start { get; set; }
        public string title { get; set; }
    }
}
