/*
 * Declares the AppStream operations that callers run against an implementation. They fall into
 * parameterless Update/Sync tasks, per-fleet actions addressed by account, region and fleet name,
 * usage and history queries over a date range or a year and month, and paginated DTO queries
 * driven by request objects. The aliases make Fleet and Image in this file mean the
 * Amazon.AppStream.Model types.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon.AppStream.Model;
using Models;
using Models.Dto;
using Models.Dto.AppStream;
using Models.Filtering;
using Models.Pagination;
using Fleet = Amazon.AppStream.Model.Fleet;
using Image = Amazon.AppStream.Model.Image;

#endregion

namespace Services.AmazonWsm;

public interface IAmazonAppStreamService
{
    Task CreateAppStreamFiles();
    Task<AppStreamFleetStackCollection> GetFleetStacks();
    Task<List<AppStreamSession>> GetActiveFleetSessions(string fleetName, string account, string region);
    Task ReadSessionFile(string accountId);
    Task RecordFleetUsage(string accountId);
    Task SyncAppGroups();
    Task UpdateAppStreamSessionData();
    Task UpdateFleets();
    Task UpdateFleetsForAccount(string accountId);
    Task UpdateFleetUsage();
    Task UpdateSessionData();

    /// <summary>
    /// StartFleet and StopFleet take account, region and fleet name in that order, while GetFleet
    /// and GetActiveFleetSessions put the fleet name first; since all of these are strings, a
    /// swapped argument still compiles.
    /// </summary>
    Task StartFleet(string accountId, string region, string fleetName);
    Task StopFleet(string accountId, string region, string fleetName);

    Task<Fleet> GetFleet(string fleetName, string account, string region);
    Task<List<Image>> GetRegionImages(string account, string region);

    Task UpdateFleet(UpdateFleetRequest request, string account, string region);
    Task<List<FleetUsage>> GetFleetHistory(string fleetName, string account, string region, DateTime periodStart, DateTime periodEnd);
    Task<List<AppStreamUserSessionUsage>> GetFleetUserSessionUsage(int year, int month, string fleetName, string account, string region);
    Task<List<FleetUsage>> GetHourBlockFleetHistory(DateTime block, string fleetName);

    Task<bool> ExpireSession(string id, string username);

    Task<int> ConnectedUsersCount();
    Task<int> SessionsByDate(DateTime? from, DateTime? to);
    Task<decimal> GetTotalCostByDate(DateTime? from, DateTime? to);

    Task<WsmPaginatedResponse<AppStreamSessionDto>> AppStreamSessions(SessionsRequest request);
    Task<WsmPaginatedResponse<AppStreamPricingDto>> AppStreamPricing(PricingRequest request);
    Task<AppStreamSession> GetSession(string sessionId);
}
