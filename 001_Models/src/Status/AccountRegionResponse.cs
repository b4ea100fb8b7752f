/*
 * Carries the result of an account and region check, with a validity flag and optional error text.
 */
namespace Models.Status
{
    public class AccountRegionResponse
    {
        public string? Account { get; set; }
        public string? Region { get; set; }
        public string? Check { get; set; }
        public bool Valid { get; set; }
        public string? Error { get; set; }
    }
}
