/*
 * Holds dashboard counters for WorkSpaces, directories, anomalies and quotas. Each is a plain int
 * that defaults to 0 and is set on its own, so nothing here makes the state counts add up to
 * Total.
 */
namespace Models.Dto
{
	public class WorkspaceStats
	{
		public int Regions { get; set; }
		public int Stopped { get; set; }
		public int Healthy { get; set; }
		public int Unhealthy { get; set; }
		public int Disconnects { get; set; }
		public int Connected { get; set; }
		public int StandBy { get; set; }
		public int Total { get; set; }
		public int Directories { get; set; }
		public int AlwaysOn { get; set; }
		public int AutoStop { get; set; }
		public int Orphaned { get; set; }
		public int AdDisabled { get; set; }
		public int Unused { get; set; }
		public int FreeMbSql { get; set; }
		public int AnomalyLastHour { get; set; }
		public int AnomalyLast24Hours { get; set; }
		public int AnomalyLast7Days { get; set; }
		public int QuotasHealthy { get; set; }
		public int QuotasWarning { get; set; }
		public int QuotasLow { get; set; }
	}
}
