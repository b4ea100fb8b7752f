using System;

namespace Models.Filtering
{
    /// <summary>
    /// Filter model for WorkSpaces Pool log entries.
    /// </summary>
    public class WorkSpacesPoolLogFilterRequest
    {
        public string Search { get; set; }

        public DateTime? DateFrom { get; set; }

        /// <summary>
        /// PoolId and DateFrom are nullable, so either may be left unset.
        /// </summary>
        public int? PoolId { get; set; }
    }
}
