/*
 * Request body for a compute type change on a user's WorkSpace.
 */
namespace Models.Dto.Snow
{
	public class SnowChangeDto
	{
		public string? ApiKey { get; set; }
		public string? Username { get; set; }
		public string? ComputeType { get; set; }
		public string? Requester { get; set; }
		public string? WorkSpaceId { get; set; }
	}
}
