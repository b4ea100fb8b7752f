using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Services.AmazonWsm;

namespace Services
{
    /// <summary>
    /// The workspace agent's heartbeat. The shared key is the portal's API key (PortalConfiguration
    /// Id, the key the other agent and integration calls carry); a missing or wrong key is refused.
    /// An accepted heartbeat stamps AgentTimestamp on the WorkSpace it comes from, found by its
    /// WorkSpace id or else its computer name. No table holds work queued for an agent, so the
    /// answer carries no actions.
    /// </summary>
    public class AgentHeartbeatService(
        IDbContextFactory<WsmContext> contextFactory,
        ILoggingService loggingService,
        IAmazonCoreService amazonCoreService) : IAgentHeartbeatService
    {
        private readonly IAmazonCoreService _amazonCoreService = amazonCoreService;
        private readonly IDbContextFactory<WsmContext> _contextFactory = contextFactory;
        private readonly ILoggingService _loggingService = loggingService;

        public async Task<HeartbeatResponse> ProcessHeartbeatAsync(HeartbeatRequest request, string sharedKeyHeader)
        {
            var response = new HeartbeatResponse();
            try
            {
                await using var db = _contextFactory.CreateDbContext();
                var configuration = await db.PortalConfiguration.AsNoTracking().FirstOrDefaultAsync();
                if (configuration == null || !Guid.TryParse(sharedKeyHeader, out var key) || key != configuration.Id)
                {
                    _loggingService.CreateLog("Agent Heartbeat", $"Heartbeat refused (invalid key) from {request?.InstanceId} {request?.MachineName}",
                        request?.InstanceId, null, "Agent", LoggingSeverity.Warning, nameof(AgentHeartbeatService), nameof(ProcessHeartbeatAsync), LogSource.Portal);
                    return response;
                }

                response.Success = true;
                if (request == null) return response;

                DirectoryWorkspace workspace = null;
                if (!string.IsNullOrWhiteSpace(request.InstanceId))
                    workspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == request.InstanceId);
                if (workspace == null && !string.IsNullOrWhiteSpace(request.MachineName))
                    workspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.ComputerName == request.MachineName);

                if (workspace == null)
                {
                    WriteToFile($"Heartbeat from unknown WorkSpace {request.InstanceId} {request.MachineName} {DateTime.Now}");
                    return response;
                }

                workspace.AgentTimestamp = DateTime.Now;
                await db.SaveChangesAsync();
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog($"Heartbeat from {request?.InstanceId} failed: {e.Message}", nameof(AgentHeartbeatService), nameof(ProcessHeartbeatAsync), LoggingSeverity.Error, e);
            }

            return response;
        }

        /// <summary>
        /// Written to the service log file, as the other API calls do.
        /// </summary>
        public void WriteToFile(string message)
        {
            _amazonCoreService.WriteToFile(message);
        }
    }
}
