namespace Models.Filtering
{
    public class PricingFilterRequest
    {
        public string Account { get; set; }

        public string Region { get; set; }

        public DateTime? DateFrom { get; set; }

        public DateTime? DateTo { get; set; }

        public PricingGroupBy GroupBy { get; set; }
    }

    /// <summary>
    /// Account is the default and the fallback for any value a service does not handle.
    /// </summary>
    public enum PricingGroupBy
    {
        Account,
        Region,
        Fleet,
        User,
        Application,

        /// <summary>
        /// Same value as Application: the two AppStream pricing services name it differently.
        /// </summary>
        Apps = Application
    }
}
