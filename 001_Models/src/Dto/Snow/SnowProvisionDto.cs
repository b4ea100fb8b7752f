/*
 * Request body for provisioning a WorkSpace, with length limits checked by DataAnnotations
 * validation.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Models.Dto.Snow
{
	public class SnowProvisionDto
	{
		/// <summary>
		/// StringLength limits length only; it does not reject a null or empty value.
		/// </summary>
		[StringLength(500)]
		public string ApiKey { get; set; }

		[StringLength(150)]
		public string UserName { get; set; }

		[StringLength(100)]
		public string? DirectoryId { get; set; }

		[StringLength(100)]
		public string? BundleId { get; set; }

		[StringLength(100)]
		public string? Mode { get; set; }

		public bool EncryptRootVolume { get; set; }

		public bool EncryptUserVolume { get; set; }
		public List<TagPair>? Tags { get; set; }
		
		[StringLength(200)]
		public string? ComputeType { get; set; }
		
		[StringLength(200)]
		public string? ScheduleName { get; set; }
		
		[StringLength(200)]
		public string? RequiredComputerName { get; set; }
		
		public bool SandBox { get; set; }
	}

	/// <summary>
	/// Positional record, so two pairs with the same name and value are equal.
	/// </summary>
	public record TagPair(string TagName, string TagValue);
}
