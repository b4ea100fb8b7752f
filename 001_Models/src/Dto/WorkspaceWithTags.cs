/*
 * Flattens a WorkSpace with its user details and tags into one row; the fixed columns carry
 * CsvHeader names, while tags live in TagValues, which has none.
 */
using Models.Attributes;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Models.Dto
{
	public class WorkspaceWithTags
	{

		[CsvHeader("DirectoryWorkspaceId")]
		public int DirectoryWorkspaceId { get; set; }

		[CsvHeader("ComputerName")]
		public string ComputerName { get; set; }

		[CsvHeader("WorkSpace")]
		public string WorkSpace { get; set; }

		[CsvHeader("UserName")]
		public string UserName { get; set; }

		[CsvHeader("Name")]
		public string Name { get; set; }

		[CsvHeader("Email")]
		public string Email { get; set; }

		[CsvHeader("IPAddress")]
		public string IPAddress { get; set; }

		[CsvHeader("Compute")]
		public string Compute { get; set; }

		[CsvHeader("Mode")]
		public string Mode { get; set; }

		[CsvHeader("State")]
		public string State { get; set; }

		/// <summary>
		/// Nullable, so a WorkSpace with no recorded connection has no date.
		/// </summary>
		[CsvHeader("LastConnect")]
		[Display(Name = "Last Connect")]
		public DateTime? LastConnect { get; set; }

		[CsvHeader("DirectoryId")]
		[Display(Name = "Directory")]
		public string? DirectoryId { get; set; }

		[CsvHeader("Region")]
		public string Region { get; set; }
		public Dictionary<string, string> TagValues { get; set; }

		/// <summary>
		/// Creates TagValues up front so it is never null unless replaced; its default comparer
		/// makes tag keys case-sensitive.
		/// </summary>
		public WorkspaceWithTags()
		{
			TagValues = new Dictionary<string, string>();
		}
	}
}
