namespace WSM.Helpers
{
    /// <summary>
    /// Represents the cache status for a specific workspace
    /// </summary>
    public class WsmCacheStatus
    {
        /// <summary>
        /// Whether the workspace has cached data
        /// </summary>
        public bool IsCached { get; init; }

        /// <summary>
        /// When the cache was created (null if not cached)
        /// </summary>
        public DateTime? CreatedAt { get; init; }

        /// <summary>
        /// When the cache will expire (null if not cached)
        /// </summary>
        public DateTime? ExpiresAt { get; init; }

        /// <summary>
        /// Time remaining until expiry (null if not cached)
        /// </summary>
        public TimeSpan? TimeRemaining { get; init; }
    }
}
