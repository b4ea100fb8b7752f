/*
 * Accepts agent heartbeats without user authentication. The agent key is read from the
 * X-WSM-Agent-Key header and passed with the request body to the heartbeat service, which decides
 * success and any actions to return. Trace lines are written before and after processing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Services;

namespace WSM.Api;

[AllowAnonymous]
[Route("api/[controller]")]
[ApiController]
public class AgentController : ControllerBase
{
    private readonly ILoggingService _loggingService;
    private readonly IAgentHeartbeatService _agentHeartbeatService;

    public AgentController(IServiceBundle serviceBundle, IAgentHeartbeatService agentHeartbeatService)
    {
        _loggingService = serviceBundle.LoggingService;
        _agentHeartbeatService = agentHeartbeatService;
    }

    [HttpPost("Heartbeat")]
    public async Task<IActionResult> Heartbeat(HeartbeatRequest request)
    {
        // A missing header yields null, which is passed on for the service to judge.
        var key = Request.Headers["X-WSM-Agent-Key"].FirstOrDefault();
        
        _agentHeartbeatService.WriteToFile("API Heartbeat from " + request.InstanceId + " Computer " + request.MachineName);
        
        var response = await _agentHeartbeatService.ProcessHeartbeatAsync(request, key);
        // Builds a comma-separated list of action types for the trace, e.g. "A, B", or "no
        // actions" when the list is null or empty.
        var actionSummary = response?.Actions != null && response.Actions.Any()
            ? string.Join(", ", response.Actions.Select(x => x.Type))
            : "no actions";
        
        _agentHeartbeatService.WriteToFile($"Heartbeat response for {request.InstanceId} Actions: {actionSummary} ");

        // A failed result, such as a rejected key, returns 401 with the response body included.
        if (!response.Success)
            return Unauthorized(response);

        return Ok(response);
    }
}
