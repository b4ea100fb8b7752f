/*
 * Request body for terminating a WorkSpace, with user, directory, id and requester.
 */
namespace Models.Dto.Snow
{
	public class SnowTerminateDto
	{
		public string? ApiKey { get; set; }

		public string? Username { get; set; }

		public string? Directoryid { get; set; }

		public string? WorkSpaceId { get; set; }

		public string? Requester { get; set; }
	}
}
