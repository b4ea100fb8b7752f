/*
 * Holds one user's hours for a month and year, with hours over a threshold.
 */
namespace Models.Dto
{
	public class WorkspacesWebCosting
	{
		public string? UserName { get; set; }
		public int Year { get; set; }
		public int Month { get; set; }
		public decimal TotalHours { get; set; }
		public decimal HoursOverThreshold { get; set; }
		public int PortalId { get; set; }
	}
}
