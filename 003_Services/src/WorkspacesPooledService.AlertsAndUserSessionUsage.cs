/*
 * Builds two reports for a pool of workspaces from the same stat and session tables. The first
 * report checks today's newest stat for each user against a volume threshold. The second report is
 * for a chosen month. It loads the pool, the month's price row, the pool's sessions and a
 * per-instance-per-day stat lookup, then turns each session into a usage record with compute and
 * storage costs. The alert method uses a context the caller passes in. The usage method creates
 * and disposes its own context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Models;
using Models.Context;
using Models.Dto;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Amazon;
using Amazon.SimpleSystemsManagement;
using Amazon.SimpleSystemsManagement.Model;
using Amazon.Runtime;

namespace Services
{
    public partial class WorkspacesPooledService : IWorkspacesPooledService
    {
        /// <summary>
        /// Each user in the pool gets one newest stat from today. That stat can produce zero, one
        /// or two alerts.
        /// </summary>
        public async Task<List<WorkSpacePoolAlert>> GetWorkspacePoolAlerts(string poolId, WsmContext db, double volumeThreshold)
        {
            var alerts = new List<WorkSpacePoolAlert>();
            var today = DateTime.Today;

            // Stats are joined to sessions on instance, username to user id, and calendar day. So
            // only users whose username contains "@" and whose session started today are
            // considered. Grouping by username then keeps the newest stat per user.
            var stats = await db.Stats
                .Where(s => s.Username.Contains("@") && s.Updatetime.Date == today)
                .Join(
                    db.WorkspacesPoolSessions,
                    stat => new { stat.InstanceId, stat.Username, Date = stat.Updatetime.Date },
                    session => new { session.InstanceId, Username = session.UserId, Date = session.StartTime.Date },
                    (stat, session) => new { stat, session }
                )
                .Where(joined => joined.session.Pool.PoolId == poolId)
                .GroupBy(x => x.stat.Username)
                .Select(g => g.OrderByDescending(x => x.stat.Updatetime).Select(x => x.stat).FirstOrDefault()) // Get latest stat per user
                .ToListAsync();

            foreach (var stat in stats)
            {
                // Root volume alert
                var rootUsed = (stat.RootAvailable * 100d / stat.RootTotal);
                // This is the share of the volume still available, not the share in use. For
                // example, 15 free of 100 gives 15.00, which raises an alert when the threshold is
                // 20.
                if (rootUsed < volumeThreshold)
                {
                    alerts.Add(new WorkSpacePoolAlert
                    {
                        UserId = stat.Username,
                        ComputerName = stat.ComputeTypeName,
                        InstanceId = stat.InstanceId,
                        Issue = $"Root volume availability ({rootUsed:F2}%) below threshold ({volumeThreshold}%)",
                        AlertType = AlertType.RootVolume
                    });
                }

                // User volume alert
                var userUsed = (stat.UserAvailable * 100d / stat.UserTotal);
                if (userUsed < volumeThreshold)
                {
                    alerts.Add(new WorkSpacePoolAlert
                    {
                        UserId = stat.Username,
                        ComputerName = stat.ComputeTypeName,
                        InstanceId = stat.InstanceId,
                        Issue = $"User volume availability ({userUsed:F2}%) below threshold ({volumeThreshold}%)",
                        AlertType = AlertType.UserVolume
                    });
                }
            }

            return alerts;
        }

		/// <param name="year">Target year</param>
		/// <param name="month">Target month (1-12)</param>
		public async Task<List<WorkSpacePoolUserSessionUsuage>> GetWorkspacePoolUserSessionUsages(int poolId, int year, int month)
		{
			using (WsmContext db = _contextFactory.CreateDbContext())
			{
				// A missing pool or a missing price row for the month throws a plain Exception
				// before any session work is done.
				var pool = await db.WorkspacePools.FirstOrDefaultAsync(p => p.Id == poolId);
				if (pool == null)
				{
					throw new Exception("Pool not found.");
				}
				var priceData = await db.WorkSpacePricing.FirstOrDefaultAsync(x => x.Year == year && x.Month == month);
				if (priceData == null)
				{
					throw new Exception("Workspace price not found for the specified month and year.");
				}

				// Get all sessions for this pool in the specified month and year
				var from = new DateTime(year, month, 1);
				var to = from.AddMonths(1).AddDays(-1); // Last day of the month
				var nextMonth = to.AddDays(1);
				// Sessions are matched on the pool's PoolId string, not the numeric id argument.
				// Their starts run from the first of the month up to, but not including, the first
				// of the next month.
				var sessions = await db.WorkspacesPoolSessions
					.Where(s => s.Pool.PoolId == pool.PoolId && s.StartTime >= from && s.StartTime < nextMonth)
					.OrderByDescending(s => s.StartTime)
					.ToListAsync();

				// Counts the calendar days in the month. For February 2024, from is 1 Feb and to
				// is 29 Feb, so 28 + 1 = 29.
				var days = (int)(to - from).TotalDays + 1;

				// Build a fast lookup table: key = "instanceId_dateString" -> Stat (one query)
				var statsInMonth = await db.Stats
					.Where(x =>
						x.Updatetime.Year == year &&
						x.Updatetime.Month == month)
					.GroupBy(s => new { s.InstanceId, Date = s.Updatetime.Date })
					.Select(g => g.OrderByDescending(s => s.Updatetime).FirstOrDefault()) // Most recent stat per instance/date
					.ToListAsync();

				// The grouping above leaves one stat per instance and date, so each key is unique
				// for ToDictionary. The key format matches the one built for each day in the loop
				// below.
				var statLookup = statsInMonth
					.ToDictionary(s => $"{s.InstanceId}_{s.Updatetime:yyyy-MM-dd}", s => s);

				// This is null when the fleet has no primary program, and then every bundle
				// carries a null program.
				var primaryProgram = (await db.AppStreamFleetPrograms.FirstOrDefaultAsync(x => x.FleetName == pool.FleetName && x.IsPrimary == true))?.ToDto();

				// Each parallel worker only reads the shared pool, price and lookup data and
				// builds its own objects. Without AsOrdered, the list may not keep the descending
				// start-time order.
				var session_usages = sessions
					.AsParallel()
					.Select(session =>
					{
						var session_usage = new WorkSpacePoolUserSessionUsuage
						{
							Username = session.UserId,
							ComputerName = session.ComputerName,
							InstanceId = session.InstanceId,
							StartDateTime = session.StartTime,
							EndDateTime = session.SessionEndedTime,
							WorkingType = "Pooled"
						};

						// Compute-hours
						if (session.SessionEndedTime.HasValue)
						{
							// Partial hours round up, so a session of 1 hour 10 minutes is 1.17
							// hours and counts as 2.
							var durationHours = (session.SessionEndedTime.Value - session.StartTime).TotalHours;
							session_usage.ComputeHours = Convert.ToInt32(Math.Ceiling(durationHours));
						}
						else if (session.ConnectionState != null && session.ConnectionState.Equals("connected", StringComparison.OrdinalIgnoreCase))
						{
							// A session that is still connected is measured up to the current
							// local time. Any other unended session counts 0 hours.
							var durationHours = (DateTime.Now - session.StartTime).TotalHours;
							session_usage.ComputeHours = Convert.ToInt32(Math.Ceiling(durationHours));
						}
						else
						{
							session_usage.ComputeHours = 0;
						}

						// Add bundle info
						var workspacePoolAppStreamBundle = new AppStreamBundle()
						{
							BundleName = pool.FleetName,
							BundleType = "PoolWorkspacesAppStreamBundle",
							AppStreamProgram = primaryProgram
						};

						session_usage.Bundles = new List<AppStreamBundle> { workspacePoolAppStreamBundle };

						// Average hourly price (cost per hour for the session)
						session_usage.AvgHourlyPrice = Math.Round(priceData.PricePerHour, 2);
						// Whole hours are multiplied by the price already rounded to two places.
						session_usage.ComputeCost = Math.Round((decimal)(session_usage.ComputeHours * session_usage.AvgHourlyPrice), 4);

						// --- Efficient storage calculation via stat lookup table ---
						int totalUserStorageTb = 0;
						int totalRootStorageTb = 0;
						int statCountThisUser = 0;

						// Walks every day of the month, not just the session's own span, and adds
						// the newest stat of the session's instance for each day. The loop stops
						// after the pool's decommission date.
						for (int i = 0; i < days; i++)
						{
							var date = from.AddDays(i);
							// If the pool has been decommissioned, skip future dates
							if (pool.Decommissiontime.HasValue && date > pool.Decommissiontime.Value.Date)
								break;
							var key = $"{session.InstanceId}_{date:yyyy-MM-dd}";
							if (statLookup.TryGetValue(key, out var stat))
							{
								// Each total is divided by 1024 three times and rounded up per
								// day. For example, 10.2 adds 11 units, and a steady 50 over a
								// 30-day month adds 1500.
								var userTotalSize = stat.UserTotal / 1024f / 1024f / 1024f;
								var rootTotalSize = stat.RootTotal / 1024f / 1024f / 1024f;
								totalUserStorageTb += (int)Math.Ceiling(userTotalSize);
								totalRootStorageTb += (int)Math.Ceiling(rootTotalSize);
								statCountThisUser++;
							}
						}

						// The summed daily units are stored as storage hours and priced in the
						// next step.
						session_usage.UserStorageHours = totalUserStorageTb;
						session_usage.RootStorageHours = totalRootStorageTb;
						// Each counted unit is priced at one tenth of the home-drive rate for user
						// storage and one eightieth of the root-volume rate for root storage.
						session_usage.StorageCost = Math.Round((decimal)((totalUserStorageTb * priceData.PricePerHomeDrive10Gb / 10) + (totalRootStorageTb * priceData.PricePerRootVolume80Gb / 80)), 4);

						return session_usage;
					})
					.ToList();

				return session_usages;
			}
		}
    }
}
