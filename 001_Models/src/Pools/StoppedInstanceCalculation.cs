/*
 * Converts pool history samples into stopped-instance hours, treating each sample's gap between
 * actual and active sessions as idle instances for one five-minute window.
 */
using Models.Pools;

namespace Models.Pools
{
	public class StoppedInstanceCalculation
	{
		private const double MinutesPerHour = 60.0;
		private const double WindowDurationMinutes = 5.0;

		/// <summary>
		/// Returns unkeyed daily totals rounded up: gaps of 2 and 3 give 25 minutes, or 0.42 hours,
		/// so 1. Returns null on null or empty input.
		/// </summary>
		public IEnumerable<double> CalculateStoppedInstanceHours(
			IEnumerable<WorkSpacePoolHistory> logs)
		{
			if (logs == null || !logs.Any())
				return null;

			return logs
				.GroupBy(log => log.Date.Date)
				.Select(group => Math.Ceiling(group
					.Sum(log => (log.ActualUserSessions - log.ActiveUserSessions) * WindowDurationMinutes)
					/ MinutesPerHour));
		}

		public Dictionary<DateTime, int> CalculateStoppedInstanceHoursPerDay(
			IEnumerable<WorkSpacePoolHistory> logs)
		{
			if (logs == null || !logs.Any())
				return new Dictionary<DateTime, int>();

			// Each hour is rounded half-to-even before the day is summed, so 18 gap-windows (1.5
			// hours) give 2, but 6 (0.5 hours) give 0.
			var hourlyStoppedInstanceHours = logs
				.GroupBy(log => new DateTime(log.Date.Year, log.Date.Month, log.Date.Day, log.Date.Hour, 0, 0))
				.ToDictionary(
					group => group.Key,
					group => Math.Round(group.Sum(log =>
						(log.ActualUserSessions - log.ActiveUserSessions)
						* WindowDurationMinutes) / MinutesPerHour)
				);

			return hourlyStoppedInstanceHours
				.GroupBy(entry => entry.Key.Date)
				.ToDictionary(
					group => group.Key,
					group => group.Sum(entry => (int)entry.Value)
				);
		}
	}
}
