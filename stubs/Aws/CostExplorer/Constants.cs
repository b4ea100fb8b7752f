// Replacement for AWSSDK.CostExplorer (not served here): the constant (enum) classes the code uses.
using Amazon.Runtime;

namespace Amazon.CostExplorer
{
    public class Granularity : ConstantClass
    {
        public static readonly Granularity DAILY = new Granularity("DAILY");
        public static readonly Granularity HOURLY = new Granularity("HOURLY");
        public static readonly Granularity MONTHLY = new Granularity("MONTHLY");

        public Granularity(string value) : base(value) { }

        public static Granularity FindValue(string value) => FindValue<Granularity>(value);

        public static implicit operator Granularity(string value) => FindValue(value);
    }

    public class GroupDefinitionType : ConstantClass
    {
        public static readonly GroupDefinitionType COST_CATEGORY = new GroupDefinitionType("COST_CATEGORY");
        public static readonly GroupDefinitionType DIMENSION = new GroupDefinitionType("DIMENSION");
        public static readonly GroupDefinitionType TAG = new GroupDefinitionType("TAG");

        public GroupDefinitionType(string value) : base(value) { }

        public static GroupDefinitionType FindValue(string value) => FindValue<GroupDefinitionType>(value);

        public static implicit operator GroupDefinitionType(string value) => FindValue(value);
    }

    /// <summary>
    /// Only these ten values are listed in this stub; the SDK's Dimension class also defines
    /// others, such as PLATFORM and TENANCY.
    /// </summary>
    public class Dimension : ConstantClass
    {
        public static readonly Dimension AZ = new Dimension("AZ");
        public static readonly Dimension INSTANCE_TYPE = new Dimension("INSTANCE_TYPE");
        public static readonly Dimension LINKED_ACCOUNT = new Dimension("LINKED_ACCOUNT");
        public static readonly Dimension OPERATION = new Dimension("OPERATION");
        public static readonly Dimension PURCHASE_TYPE = new Dimension("PURCHASE_TYPE");
        public static readonly Dimension REGION = new Dimension("REGION");
        public static readonly Dimension SERVICE = new Dimension("SERVICE");
        public static readonly Dimension USAGE_TYPE = new Dimension("USAGE_TYPE");
        public static readonly Dimension USAGE_TYPE_GROUP = new Dimension("USAGE_TYPE_GROUP");
        public static readonly Dimension RECORD_TYPE = new Dimension("RECORD_TYPE");

        public Dimension(string value) : base(value) { }

        public static Dimension FindValue(string value) => FindValue<Dimension>(value);

        public static implicit operator Dimension(string value) => FindValue(value);
    }

    public class Context : ConstantClass
    {
        public static readonly Context COST_AND_USAGE = new Context("COST_AND_USAGE");
        public static readonly Context RESERVATIONS = new Context("RESERVATIONS");
        public static readonly Context SAVINGS_PLANS = new Context("SAVINGS_PLANS");

        public Context(string value) : base(value) { }

        public static Context FindValue(string value) => FindValue<Context>(value);

        public static implicit operator Context(string value) => FindValue(value);
    }
}
