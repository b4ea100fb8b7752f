/*
 * Request body for creating a WorkSpace from a directory, bundle and mode, with WorkSpaces SDK
 * tags; both encryption flags default to false when omitted.
 */
using Amazon.WorkSpaces.Model;
using System.Collections.Generic;

namespace Models.Dto.Snow
{
	public class SnowCreateDto
	{
		public string? ApiKey { get; set; }
		public string? Samaccount { get; set; }
		public string? Directoryid { get; set; }
		public string? Bundleid { get; set; }
		public string? Mode { get; set; }
		public bool EncryptRootVolume { get; set; }
		public bool EncryptUserVolume { get; set; }
		public List<Tag>? Tags { get; set; }
		public string? WorkSpaceId { get; set; }
	}
}
