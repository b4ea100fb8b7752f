namespace WSM.Helpers
{
    /// <summary>
    /// Helper class for tag query optimizations and compatibility handling.
    /// Addresses SQL Server query optimizer pattern matching issues with non-Latin1 case-insensitive collations.
    /// </summary>
    public static class TagQueryHelper
    {
        /// <summary>
        /// Explicit case-insensitive collation for tag queries.
        /// SQL_Latin1_General_CP1_CI_AS is the INSTANCE DEFAULT but not the DATABASE DEFAULT.
        /// Using explicit parameter allows SQL Server optimizer to recognize pattern matching optimization.
        /// </summary>
        public const string CaseInsensitiveCollation = "SQL_Latin1_General_CP1_CI_AS";
    }
}
