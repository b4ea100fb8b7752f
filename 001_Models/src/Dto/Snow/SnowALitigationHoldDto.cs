/*
 * Request body for a litigation hold change; LitigationHold is nullable, so it may be omitted.
 */
namespace Models.Dto.Snow
{
	public class SnowALitigationHoldDto
	{
		public string? ApiKey { get; set; }
		public string? Samaccount { get; set; }
		public string? Requester { get; set; }
		public bool? LitigationHold { get; set; }
		public string? WorkSpaceId { get; set; }
	}
}
