namespace Models.Dto
{
	/// <summary>
	/// The reboot schedule of one directory. A blank IanaTimeZone means the region's zone.
	/// </summary>
	public class DirectoryScheduleDto
	{
		public string AccountId { get; set; }
		public string DirectoryId { get; set; }
		public string Region { get; set; }
		public string IanaTimeZone { get; set; }
		public ScheduleType Type { get; set; }
		public TimeSpan TimeOfDay { get; set; }
		public DayOfWeek? DayOfWeek { get; set; }
		public int? DayOfMonth { get; set; }
		public bool ForceIfConnected { get; set; }
	}
}
