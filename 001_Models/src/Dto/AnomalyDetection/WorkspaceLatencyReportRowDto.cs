/*
 * Describes one row of a WorkSpace latency report: measured, minimum, maximum and average latency,
 * each with its own text field, plus user, location, compute, region, directory, error and
 * out-of-hours switching details.
 */
namespace Models.Dto.AnomalyDetection
{
	public class WorkspaceLatencyReportRowDto
	{
		public string WorkspaceId { get; set; }

		public string Username { get; set; }

		public string LatencyIndicator { get; set; }

		/// <summary>
		/// The numeric values and their matching Description strings are independent plain
		/// properties, so nothing here keeps a value and its text in step.
		/// </summary>
		public double LatencyMs { get; set; }
		public double MinLatencyMs { get; set; }
		public double MaxLatencyMs { get; set; }
		public double AverageLatency { get; set; }

		public string LatencyMsDescription { get; set; }
		public string MinLatencyMsDescription { get; set; }
		public string MaxLatencyMsDescription { get; set; }
		public string AverageLatencyDescription { get; set; }

		/// <summary>
		/// Nullable so a row can carry no coordinates or no distance rather than a misleading zero.
		/// </summary>
		public double? Longitude { get; set; }
		public double? Latitude { get; set; }

		public double? DistanceFromRegionKm { get; set; }

		public string ComputeTypeName { get; set; }

		public string Region { get; set; }

		public string Account { get; set; }

		public string Country { get; set; }

		// Columns of the GetLatencyReport procedure that ReportService.GetLatencyReport filters
		// and sorts on.
		public string Directory { get; set; }

		public string Error { get; set; }

		public bool Enabled { get; set; }

		public bool EnabledMode { get; set; }

		/// <summary>Latency in the WorkSpace's own region (the "primary_latency" sort).</summary>
		public double? InRegionLatency { get; set; }

		/// <summary>The "latency_overhead" sort, also the default one.</summary>
		public double? LatencyOverhead { get; set; }

		public bool OutOfHoursEnabled { get; set; }

		public string OutOfHoursChosenIdealRegion { get; set; }

		public string OutOfHoursLastSwitchSource { get; set; }
	}
}
