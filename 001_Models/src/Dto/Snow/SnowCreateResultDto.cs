/*
 * Result of a create request: resource id, resource type and a message.
 */
namespace Models.Dto.Snow
{
	public class SnowCreateResultDto
	{
		public string? ResourceId { get; set; }
		public string? ResourceType { get; set; }
		public string? Message { get; set; }
	}
}
