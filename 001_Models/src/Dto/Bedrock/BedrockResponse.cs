/*
 * Pairs a Bedrock model's text reply with its token usage.
 */
namespace Models.Dto.Bedrock
{
	public class BedrockResponse
	{
		public string Response { get; set; }
		public BedrockTokenUsage TokenUsage { get; set; }
	}
}
