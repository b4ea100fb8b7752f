// Replacement for AWSSDK.CloudWatch (not served here): the constant (enum) classes the code and the stand-in use.
using Amazon.Runtime;

namespace Amazon.CloudWatch
{
    public class Statistic : ConstantClass
    {
        public static readonly Statistic Average = new Statistic("Average");
        public static readonly Statistic Maximum = new Statistic("Maximum");
        public static readonly Statistic Minimum = new Statistic("Minimum");
        public static readonly Statistic SampleCount = new Statistic("SampleCount");
        public static readonly Statistic Sum = new Statistic("Sum");

        public Statistic(string value) : base(value) { }

        public static Statistic FindValue(string value) => FindValue<Statistic>(value);

        public static implicit operator Statistic(string value) => FindValue(value);
    }

    /// <summary>
    /// Only seven units are declared, while the SDK's StandardUnit also defines Microseconds,
    /// Kilobytes, Megabytes, Gigabits, rate units such as Bytes/Second and Count/Second, and
    /// others.
    /// </summary>
    public class StandardUnit : ConstantClass
    {
        public static readonly StandardUnit Bits = new StandardUnit("Bits");
        public static readonly StandardUnit Bytes = new StandardUnit("Bytes");
        public static readonly StandardUnit Count = new StandardUnit("Count");
        public static readonly StandardUnit Milliseconds = new StandardUnit("Milliseconds");
        public static readonly StandardUnit None = new StandardUnit("None");
        public static readonly StandardUnit Percent = new StandardUnit("Percent");
        public static readonly StandardUnit Seconds = new StandardUnit("Seconds");

        public StandardUnit(string value) : base(value) { }

        public static StandardUnit FindValue(string value) => FindValue<StandardUnit>(value);

        public static implicit operator StandardUnit(string value) => FindValue(value);
    }

    public class StatusCode : ConstantClass
    {
        public static readonly StatusCode Complete = new StatusCode("Complete");
        public static readonly StatusCode Forbidden = new StatusCode("Forbidden");
        public static readonly StatusCode InternalError = new StatusCode("InternalError");
        public static readonly StatusCode PartialData = new StatusCode("PartialData");

        public StatusCode(string value) : base(value) { }

        public static StatusCode FindValue(string value) => FindValue<StatusCode>(value);

        public static implicit operator StatusCode(string value) => FindValue(value);
    }

    public class ScanBy : ConstantClass
    {
        public static readonly ScanBy TimestampAscending = new ScanBy("TimestampAscending");
        public static readonly ScanBy TimestampDescending = new ScanBy("TimestampDescending");

        public ScanBy(string value) : base(value) { }

        public static ScanBy FindValue(string value) => FindValue<ScanBy>(value);

        public static implicit operator ScanBy(string value) => FindValue(value);
    }

    public class RecentlyActive : ConstantClass
    {
        public static readonly RecentlyActive PT3H = new RecentlyActive("PT3H");

        public RecentlyActive(string value) : base(value) { }

        public static RecentlyActive FindValue(string value) => FindValue<RecentlyActive>(value);

        public static implicit operator RecentlyActive(string value) => FindValue(value);
    }
}
