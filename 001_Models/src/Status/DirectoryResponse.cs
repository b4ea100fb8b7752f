/*
 * Carries the outcome of a directory lookup for an account and region, with optional error text.
 */
namespace Models.Status
{
    public class DirectoryResponse
    {
        public string? Account { get; set; }
        public string? Region { get; set; }
        public string? DirectoryId { get; set; }
        public string? DirectoryName { get; set; }
        /// <summary>
        /// Nullable, so it can stay unset, unlike the other two flags.
        /// </summary>
        public bool? ValidAd { get; set; }
        public bool HasDirectoryAccount { get; set; }
        public bool ValidCostOptimiser { get; set; }
        public string? Error { get; set; }
    }
}
