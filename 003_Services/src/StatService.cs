/*
 * Stores and reads monitoring data, opening a new EF Core context from the factory on every call
 * and disposing it before returning. UpdateStats appends a stat row, UpdateWorkspaceStats copies
 * uptime and OS version onto the matching workspace row, and GetLastXStats reads back the newest
 * stat rows for one compute name. Alerts and activity rows are appended the same way. The methods
 * share no state apart from the factory, so they need no call order.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Services
{
    public class StatService : IStatService
    {
        private IDbContextFactory<WsmContext> _contextFactory;
        public StatService(IDbContextFactory<WsmContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }
        public async Task UpdateStats(Stat request)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                // Any time the caller set is replaced with local server time, not UTC.
                request.Updatetime = DateTime.Now;
                await db.Stats.AddAsync(request);
                await db.SaveChangesAsync();
            }
        }

        public async Task UpdateWorkspaceStats(Stat request)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                // The workspace is matched on its ComputerName against the stat's ComputeTypeName;
                // with no match nothing is written and the call returns without error.
                var ws = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.ComputerName == request.ComputeTypeName);
                if (ws != null)
                {
                    // update uptime
                    if (request.Uptime != null)
                        ws.Uptime = Convert.ToDouble(request.Uptime);

                    // This is copied even when it is null, which clears the stored OS version.
                    ws.OsVersion = request.OsVersion;

                    await db.SaveChangesAsync();
                }
            }
        }

        public async Task<List<Stat>> GetLastXStats(string computeTypeName, int takeCount)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                // Rows come newest first by id; for example, takeCount 5 with only 3 matching rows
                // returns those 3, and takeCount 0 returns an empty list.
                return await db.Stats.Where(x => x.ComputeTypeName == computeTypeName).OrderByDescending(x => x.id).Take(takeCount).ToListAsync();
            }
        }

        public async Task CreateComputeAlert(ComputeAlert alert)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                await db.ComputeAlerts.AddAsync(alert);
                await db.SaveChangesAsync();
            }
        }

        public async Task AddActivity(WorkspaceActivity request)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                await db.Activities.AddAsync(request);
                await db.SaveChangesAsync();
            }
        }
    }
}
