using Amazon.WorkSpaces.Model;
using System.Collections.Generic;

namespace Models.Dto
{
	/// <summary>
	/// Both lists are nullable with no initialiser, so readers must handle null.
	/// </summary>
	public class WorkspacesPoolsOverview
	{
		public List<WorkspacePoolDto>? WorkspacesPools { get; set; }
		public List<WorkspacesPoolSession>? WorkspacePoolSessions { get; set; }

		/// <summary>
		/// Per-day totals of the month's history snapshots, latest day first.
		/// </summary>
		public List<WorkSpacePoolDailyTotal> DailyTotals { get; set; } = new List<WorkSpacePoolDailyTotal>();

		/// <summary>
		/// The pools that had sessions in the month.
		/// </summary>
		public List<WorkSpacePool> Pools { get; set; }

		/// <summary>
		/// Session-weighted mean of MaxUserDurationInSeconds over the month, in seconds.
		/// </summary>
		public int DailyAverageUsersTotal { get; set; }

		/// <summary>
		/// Sum of the daily session totals.
		/// </summary>
		public int OverallTotal { get; set; }

		// HTML sections of the pooled overview (GetWorkspacesPoolOverXServices).
		public string EnvironmentMetrics { get; set; }
		public string TodayPoolSessions { get; set; }
		public string TodayPoolUsers { get; set; }
		public string EndedEarlyAmazon { get; set; }
		public string EndedEarlyUser { get; set; }
		public string Last30PoolSessions { get; set; }
		public string SessionCategories { get; set; }
	}

	/// <summary>
	/// One day of pool history: Sessions sums ActualUserSessions over the day's snapshots, and
	/// DurationSum / DurationCount give the session-weighted mean of MaxUserDurationInSeconds.
	/// </summary>
	public class WorkSpacePoolDailyTotal
	{
		/// <summary>
		/// The day as "yyyy-MM-dd".
		/// </summary>
		public string Date { get; set; }
		public int Sessions { get; set; }
		public long DurationSum { get; set; }
		public int DurationCount { get; set; }
	}
}
