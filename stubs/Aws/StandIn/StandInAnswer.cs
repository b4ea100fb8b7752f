// AWS stand-in: the answers a Bedrock model or agent in the state holds, since no language model can be had here.
namespace AwsStandIn
{
    /// <summary>One answer a Bedrock model or agent holds: its text, given for an input that contains every keyword (case-insensitive).</summary>
    public class StandInAnswer
    {
        public List<string> Keywords { get; set; } = new();
        public string Text { get; set; }

        /// <summary>The text of the first answer whose keywords the input holds, or null when none fits.</summary>
        public static string Pick(IEnumerable<StandInAnswer> answers, string input) =>
            answers?.FirstOrDefault(a => (a.Keywords ?? new List<string>()).All(k => (input ?? "").Contains(k, StringComparison.OrdinalIgnoreCase)))?.Text;
    }
}
