namespace Models.Filtering
{
    public class SessionsFilterRequest
    {
        public string Search { get; set; }

        public string Account { get; set; }

        public string Region { get; set; }

        public string ConnectionState { get; set; }

        /// <summary>
        /// Compared with session dates, so DateFrom and DateTo are expected at midnight; both
        /// bounds are inclusive.
        /// </summary>
        public DateTime? DateFrom { get; set; }

        public DateTime? DateTo { get; set; }
    }
}
