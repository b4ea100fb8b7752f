/*
 * Request body naming an account and ApProfile, with optional WorkSpaces SDK tags and a WorkSpace
 * id.
 */
using Amazon.WorkSpaces.Model;
using System.Collections.Generic;

namespace Models.Dto.Snow
{
	public class SnowAPCreateDto
	{
		public string? ApiKey { get; set; }
		public string? Samaccount { get; set; }
		public string? ApProfile { get; set; }
		public List<Tag>? Tags { get; set; }
		public string? WorkSpaceId { get; set; }
	}
}
