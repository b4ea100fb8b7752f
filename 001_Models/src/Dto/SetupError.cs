/*
 * Pairs a setup test name with its error text.
 */
namespace Models.Dto
{
    public class SetupError
    {
        public string? Test { get; set; }
        public string? Error { get; set; }
    }
}
