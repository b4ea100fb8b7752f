/*
 * Loads every available app from the database, sorted by app name, opening a short-lived context
 * from the injected factory on each call.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using System.Collections.Generic;
using System.Linq;

namespace Services
{
    public class AppsService : IAppsService
    {
        private readonly IDbContextFactory<WsmContext> _dbContextFactory;

        public AppsService(IDbContextFactory<WsmContext> dbContextFactory)
        {
            _dbContextFactory = dbContextFactory;
        }

        public List<AvailableApp> GetApps()
        {
            using (var _context = _dbContextFactory.CreateDbContext())
            {
                // ToList runs the query before the context is disposed, so callers get a fully
                // loaded list.
                return _context.AvailableApps.OrderBy(x => x.AppName).ToList();
            }
        }
    }
}
