/*
 * Describes a recurring WorkSpace schedule with account, directory, region and WorkSpace fields,
 * its timing, and length limits checked by DataAnnotations validation.
 */
using Models.Dto.ProvisioningDashboard;
using System.ComponentModel.DataAnnotations;

namespace Models.Dto
{
	public class WorkspaceScheduleDto
	{
		[StringLength(20, ErrorMessage = "Description Max Length is 20")]
		[Display(Name = "Account")]
		public string? AccountId { get; set; }

		[StringLength(50, ErrorMessage = "Description Max Length is 50")]
		public string? DirectoryId { get; set; }

		[StringLength(40, ErrorMessage = "Description Max Length is 40")]
		public string? Region { get; set; }

		[StringLength(50, ErrorMessage = "Description Max Length is 50")]

		public string? WorkspaceId { get; set; }

		public bool OverrideEnabled { get; set; } = false;

		[StringLength(40, ErrorMessage = "Description Max Length is 40")]
		public string? IanaTimeZone { get; set; }

		/// <summary>
		/// Defaults give a weekly run on Sunday at 03:15 with 30 minutes' notice; DayOfMonth starts
		/// null, and DayOfWeek is not cleared when Type changes.
		/// </summary>
		public ScheduleType Type { get; set; } = ScheduleType.Weekly;
		public TimeSpan TimeOfDay { get; set; } = new(3, 15, 0);
		public DayOfWeek? DayOfWeek { get; set; } = System.DayOfWeek.Sunday;
		public int? DayOfMonth { get; set; }
		public bool ForceIfConnected { get; set; } = false;
		public int? PreNotifyMinutes { get; set; } = 30; // default 30 min
	}
}
